/*
 * Lists failed logins for one SQL Server instance over a chosen time range and set of log files,
 * in the kdg grid. The context comes from MyContext, read once on the first load, or from the
 * three-argument constructor, which skips MyContext. ChargerGrid copies the pickers and the
 * checked log-file boxes into fields on the UI thread. A registered background thread then merges
 * the KMO.KServer.GetLoginFailed results for each log and hands them back through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data;


namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour FailedLogin.xaml
    /// </summary>
    public partial class FailedLogin : UserControl
    {
        #region attributs

        private bool _isContextLoaded = false;

        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;

        private string _contentId = string.Empty;

        private DateTime _dateDebut;
        private DateTime _dateFin;

        /// <summary>
        /// Rebuilt on each ChargerGrid call from the checked boxes; the initial 0 is cleared before
        /// any query.
        /// </summary>
        private List<int> _logFiles = new List<int>() { 0 };

        private DataTable dt;

        #endregion


        public FailedLogin(string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;

            FixerValeurDefaut();
        }



        /// <summary>
        /// Marks the context as loaded, so ChargerContexte never replaces these names with
        /// MyContext values.
        /// </summary>
        public FailedLogin(string pServer, string pInstance, string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;

            FixerValeurDefaut(); 

            _contexteServer = pServer; 
            _contexteInstance = pInstance;
            _isContextLoaded = true; 
        }


        public void ChargerGrid()
        {
            ChargerContexte();
            // If either date is missing, nothing is loaded and no thread starts.
            if (!datePickerMin.SelectedDate.HasValue || !datePickerMax.SelectedDate.HasValue)
                return;
            CalculPlageDate();

            // Each combo item must hold a StackPanel whose first child is a CheckBox with an
            // integer Tag; checked Tags "0" and "2" give [0, 2]. With nothing checked, the list is
            // empty and the merged table has no rows.
            _logFiles.Clear();
            foreach (ComboBoxItem item in ComboLogFileTest.Items)
            {
                CheckBox cb = (CheckBox)((StackPanel)item.Content).Children[0];
                
                if ((bool)cb.IsChecked)
                {
                    _logFiles.Add(Int32.Parse(cb.Tag.ToString()));
                }
            }

            var threadGetInfo = new System.Threading.Thread(AsyncChargerGrid);

            KankuruHelper.RegisterThread(threadGetInfo, _contentId);
            threadGetInfo.Start(); 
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


        private void FixerValeurDefaut()
        {
            // dates
            DateTime maintenant = DateTime.Now.AddHours(-24);
            datePickerMin.SelectedDate = maintenant.Date;
            timePickerMin.SetTime(maintenant.Hour.ToString());

            DateTime maintenant2 = DateTime.Now.AddHours(1);
            datePickerMax.SelectedDate = maintenant2.Date;
            timePickerMax.SetTime(maintenant2.Hour.ToString());
        }


        private void CalculPlageDate()
        {
            // The hour and minute are added to the picked date's midnight: date D with 14 h and 30
            // min gives D at 14:30.
            _dateDebut = datePickerMin.SelectedDate.Value; 
            _dateDebut = _dateDebut.AddHours(timePickerMin.getHeure());
            _dateDebut = _dateDebut.AddMinutes(timePickerMin.getMinute());

            _dateFin = datePickerMax.SelectedDate.Value;
            _dateFin = _dateFin.AddHours(timePickerMax.getHeure());
            _dateFin = _dateFin.AddMinutes(timePickerMax.getMinute());
        }


        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid(); 
        }


        // *************************************************************************
        // THREAD / ASYNCHRONE
        // *************************************************************************

        #region thread / asynchrone

        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            DataTable dt = null;
            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox boite = new ExceptionBox(ex, false);
                    boite.ShowDialog();
                }));
            }

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (dt != null)
                {
                    kdg.dt = dt;
                }

                busyAnimation.Visibility = Visibility.Collapsed;
            }));
        }

        private DataTable _chargerGrid()
        {
            try
            {
                KankuruLL.K_Serveur serveur = new KankuruLL.K_Serveur(_contexteServer);
                KankuruLL.K_Instance instance = new KankuruLL.K_Instance(_contexteInstance, serveur.Id);

                Microsoft.SqlServer.Management.Smo.Server s = instance.GetServer(-1, -1);
                
                // Starts empty; the first Merge takes the schema of the first returned table, and
                // later merges append rows.
                DataTable dt = new DataTable();
                
                foreach (int i in _logFiles)
                {
                    dt.Merge(KMO.KServer.GetLoginFailed(s, _dateDebut, _dateFin, i));
                }

                s.ConnectionContext.Disconnect();

                return dt; 
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        #endregion

       
        /// <summary>
        /// Trims trailing '\n' and then trailing '\r': "abc\r\n" becomes "abc", but "abc\n\r"
        /// becomes "abc\n". The trimmed text is written into the underlying DataRow. Any exception,
        /// such as a missing texte column, is ignored.
        /// </summary>
        private void dataGrid1_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                DataRowView rowView = e.Row.Item as DataRowView;

                if (rowView != null)
                {
                    DataRow row = rowView.Row; 

                    string s = row["texte"].ToString();
                    string s2 = s.TrimEnd('\n').TrimEnd('\r');

                    row["texte"] = s2;
                }

            }
            catch (Exception)
            { }
        }
    }
}
