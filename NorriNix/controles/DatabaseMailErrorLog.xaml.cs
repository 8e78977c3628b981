/*
 * Lists Database Mail error log entries for one SQL Server instance between two date-times chosen
 * by the user. The pickers default to a window from twelve hours ago to one hour ahead.
 * ChargerGrid resolves the context and fixes the window from the pickers, then queries on a worker
 * thread. Results and errors return to the UI through the dispatcher, and the busy indicator is
 * hidden whether or not the query succeeded.
 */
using KankuruLL;
using KMO;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Data;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for DatabaseMailErrorLog.xaml.
    /// </summary>
    public partial class DatabaseMailErrorLog : UserControl
    {
        /// <summary>
        /// Set by the three-argument constructor so that ChargerContexte does not replace its
        /// explicit server and instance with MyContext values.
        /// </summary>
        private bool _isContextLoaded;
        private String _contexteServer = String.Empty;
        private String _contexteInstance = String.Empty;
        /// <summary>
        /// Both bounds are computed on the UI thread by CalculPlageDate before the worker starts;
        /// the worker only reads them.
        /// </summary>
        private DateTime _dateDebut;
        private DateTime _dateFin;
        private String _contentId = String.Empty;

        public DatabaseMailErrorLog(String pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            FixerValeurDefaut();
        }

        public DatabaseMailErrorLog(String pServer, String pInstance, String pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            _contexteServer = pServer;
            _contexteInstance = pInstance;
            _isContextLoaded = true;
            FixerValeurDefaut();
        }

        /// <summary>
        /// For example, at 14:35 the start picker gets today at hour 2 and the end picker today at
        /// hour 15, while at 23:10 the end picker moves to tomorrow at hour 0. Only the hour is
        /// passed to the time pickers.
        /// </summary>
        private void FixerValeurDefaut()
        {
            var d1 = DateTime.Now.AddHours(-12);
            datePickerMin.SelectedDate = d1.Date;
            timePickerMin.SetTime(d1.Hour.ToString());

            var d2 = DateTime.Now.AddHours(1);
            datePickerMax.SelectedDate = d2.Date;
            timePickerMax.SetTime(d2.Hour.ToString());
        }

        private void CalculPlageDate()
        {

            // Each bound is the picked day at midnight plus the picked hour and minute, so a date
            // with 2 and 30 gives 02:30 that day. SelectedDate.Value needs a date, which
            // ChargerGrid checks before calling this.
            _dateDebut = datePickerMin.SelectedDate.Value.AddHours(  timePickerMin.getHeure()).AddMinutes(timePickerMin.getMinute());      
            _dateFin = datePickerMax.SelectedDate.Value.AddHours(timePickerMax.getHeure()).AddMinutes(timePickerMax.getMinute());

        }

        public void ChargerGrid()
        {
            // Without both dates there is no range, so nothing is loaded.
            if (!datePickerMin.SelectedDate.HasValue || !datePickerMax.SelectedDate.HasValue)
                return;
            ChargerContexte();
            CalculPlageDate();
            System.Threading.Thread t = new System.Threading.Thread(AsyncChargerGrid);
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

        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = System.Windows.Visibility.Visible;
            }));

            DataTable _dt = null;
            try
            {
                _dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                // Execution continues after the error dialog is queued, so the next dispatcher
                // call still hides the busy indicator; _dt stays null and the grid keeps its
                // previous content.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox exb = new ExceptionBox(ex, false);
                    exb.ShowDialog();
                }));
            }
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (_dt != null)
                {
                    kdg.dt = _dt;
                }
                busyAnimation.Visibility = System.Windows.Visibility.Hidden;
            }));
        }
        private DataTable _chargerGrid()
        {
            try
            {
                K_Serveur _serveurConsolide = new K_Serveur(_contexteServer);
                K_Instance _instanceConsolide = new K_Instance(_contexteInstance, _serveurConsolide.Id);
                System.Exception _ex = null;
                // Errors reported through the out parameter are shown without stopping the load,
                // so the returned table is still displayed if it is not null.
                DataTable _dt = _instanceConsolide.GetDatabaseMailErrorLog(out _ex, _dateDebut, _dateFin);
                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {

                        ExceptionBox exb = new ExceptionBox(_ex, false);
                        exb.ShowDialog();
                    }));
                }
                return _dt;
            }
            catch (Exception ex)
            {
                // The exception passes up to AsyncChargerGrid, which shows it.
                throw ex;
            }
        }
    }
}
