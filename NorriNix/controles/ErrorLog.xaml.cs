/*
 * Shows SQL Server error log entries for one instance within a chosen time window, merged across
 * the log files ticked in a combo box. ChargerGrid reads the date pickers, time pickers and
 * checkboxes into fields on the UI thread, then starts a worker thread registered under the
 * content id. The worker fetches one table per log file through K_Instance.GetErrorLog2, merges
 * them and hands the result to the kdg grid through the Dispatcher. Server and instance come
 * either from the constructor or from MyContext on the first load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// ucErrorLog.xaml 的交互逻辑
    /// </summary>
    public partial class ErrorLog : UserControl
    {
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        private string _contentId = string.Empty;

        /// <summary>
        /// Set by the three-argument constructor so that ChargerContexte never replaces the server
        /// and instance it was given.
        /// </summary>
        private bool _isContextLoaded;
        private DateTime _dateDebut;
        private DateTime _dateFin;
        /// <summary>
        /// Log file numbers to read. The list is rebuilt from the combo box on every load, so the
        /// starting 0 is always replaced.
        /// </summary>
        private List<int> _logFiles = new List<int> { 0 };
        private bool _isInformationMessage;
        /// <summary>
        /// Last loaded table. It survives between loads, so when a load throws, the previous table
        /// is handed to the grid again.
        /// </summary>
        private DataTable dt;

        public ErrorLog(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            FixerValeurDefaut();
        }

        public ErrorLog(string pServer, string pInstance, string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            _contexteServer = pServer;
            _contexteInstance = pInstance;
            _isContextLoaded = true;
            FixerValeurDefaut();
        }

        private void FixerValeurDefaut()
        {
            // Window starts twelve hours back and ends one hour ahead, with only the hour given to
            // the time pickers: at 14:35 the start is today with hour 2 and the end is today with
            // hour 15.
            var maintenant = DateTime.Now.AddHours(-12);
            datePickerMin.SelectedDate = maintenant.Date;
            timePickerMin.SetTime(maintenant.Hour.ToString());

            var plus12heures = DateTime.Now.AddHours(1);
            datePickerMax.SelectedDate = plus12heures.Date;
            timePickerMax.SetTime(plus12heures.Hour.ToString());
        }

        private void CalculPlageDate()
        {

            // The picked day at midnight plus the picker's hour and minute: hour 2 and minute 30
            // give 02:30 on that day.
            _dateDebut = datePickerMin.SelectedDate.Value.AddHours(timePickerMin.getHeure()).AddMinutes(timePickerMin.getMinute());
            _dateFin = datePickerMax.SelectedDate.Value.AddHours(timePickerMax.getHeure()).AddMinutes(timePickerMax.getMinute());
        }

        #region "Récupérer info"
        public void ChargerGrid()
        {
            ChargerContexte();
            // Returns before CalculPlageDate, which reads SelectedDate.Value and would throw on an
            // empty picker.
            if (!datePickerMin.SelectedDate.HasValue || !datePickerMax.SelectedDate.HasValue)
                return;
            CalculPlageDate();

            _isInformationMessage = CBInformationMessage.IsChecked.Value;
            _logFiles.Clear();
            foreach (ComboBoxItem item in ComboLogFileTest.Items){
                // Each combo item's content is a Panel whose first child is a CheckBox whose Tag
                // holds the log number. With nothing ticked the list is empty and the result is an
                // empty table.
                var maCheckBox = (CheckBox)((Panel)item.Content).Children[0];
                if (maCheckBox.IsChecked.Value){
                    _logFiles.Add(int.Parse(maCheckBox.Tag.ToString()));
                }
            }

            Thread t = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start();
        }

        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _isContextLoaded = true;
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }
        #endregion

        private void AsyncChargerGrid(){
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    ExceptionBox eB = new ExceptionBox(ex, false);
                    eB.ShowDialog();
                }));
            }

            // Runs after both success and failure, so the busy indicator is always hidden.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                if (dt != null){
                    kdg.dt = dt;
                }
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        private DataTable _chargerGrid(){
            try
            {
                K_Serveur oKServeur = new K_Serveur(_contexteServer);
                K_Instance oKInstance = new K_Instance(_contexteInstance, oKServeur.Id);
                Exception _ex = null;
                DataTable dtMerge = new DataTable();
                foreach(int _log in _logFiles){
                    // Merge appends each log file's rows into one table, adding the columns when
                    // the first table arrives.
                    dtMerge.Merge(oKInstance.GetErrorLog2(out _ex, _dateDebut, _dateFin, _log, _isInformationMessage));
                }

                // An error reported through the out parameter is shown in a dialog while the rows
                // that were loaded are still returned.
                if (_ex != null){
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                    {
                        ExceptionBox eB = new ExceptionBox(_ex, false);
                        eB.ShowDialog();
                    }));
                }
                return dtMerge;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
