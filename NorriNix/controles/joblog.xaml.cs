/*
 * Loads a job-history table for a server and instance over a chosen date-time range, optionally
 * errors only, and shows it in the grid. The constructors fill the pickers with defaults.
 * ChargerGrid resolves the server and instance, builds the range from the pickers and reads the
 * checkbox on the UI thread, then starts a worker thread. That thread fetches the table and sends
 * the busy indicator, any error dialog and the grid update back through the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Data.SqlClient;
using System.Threading;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour joblog.xaml
    /// </summary>
    public partial class JobLog : UserControl
    {
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// When true, ChargerContexte keeps the server and instance passed to the constructor; the
        /// one-argument constructor leaves it false, so the first load reads them from MyContext.
        /// </summary>
        private bool _isContextLoaded = false;
        private DateTime _dateDebut;
        private DateTime _dateFin;
        private bool _errorOnly;
        private string _contentId = string.Empty;

        public JobLog(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;

            FixerValeurDefaut();
        }

        public JobLog(string pServer, string pInstance, string pContentId)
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
            // Only the date and hour are set. At 14:30 the start is today at hour 2 and the end
            // today at hour 15; at 05:00 the start moves to yesterday at hour 17.
            DateTime ddeb = System.DateTime.Now.AddHours(-12);

            datePickerMin.SelectedDate = ddeb.Date;
            timePickerMin.SetTime(ddeb.Hour.ToString());

            DateTime dfin = System.DateTime.Now.AddHours(1);

            datePickerMax.SelectedDate = dfin.Date;
            timePickerMax.SetTime(dfin.Hour.ToString());
        }

        private void CalculPlageDate()
        {
            // SelectedDate is taken at midnight, and the picker's hours and minutes are added to
            // it, so date D with hour 2 and minute 0 gives D 02:00. Callers must check HasValue
            // first.
            _dateDebut = datePickerMin.SelectedDate.Value.AddHours(timePickerMin.getHeure()).AddMinutes(timePickerMin.getMinute());
            _dateFin = datePickerMax.SelectedDate.Value.AddHours(timePickerMax.getHeure()).AddMinutes(timePickerMax.getMinute());
        }

        public void ChargerGrid()
        {
            ChargerContexte();
            if (!datePickerMin.SelectedDate.HasValue || !datePickerMax.SelectedDate.HasValue)
                return;
            CalculPlageDate();

            // Read here on the UI thread and kept in a field, so the worker thread uses fields and
            // never touches the controls.
            _errorOnly = CBErrorOnly.IsChecked.Value;

            Thread thr = new Thread(new ThreadStart(AsyncChargerGrid));
            KankuruHelper.RegisterThread(thr, _contentId);
            thr.Start();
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

        #region BUTTON

        private void BuLoader_Click(object sender, System.EventArgs e)
        {
            ChargerGrid();
        }

        #endregion

        #region ASYNC

        /// <summary>
        /// Runs on the worker thread, so each change to the UI goes through a
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    () => { busyAnimation.Visibility = Visibility.Visible; })
                );

            System.Data.DataTable dt = null;
            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                // On failure dt stays null, so the grid keeps its previous data, but the busy
                // indicator is still hidden below.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox exbox = new ExceptionBox(ex, false);
                    exbox.ShowDialog();
                }));
            }

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (dt != null)
                {
                    kdg.dt = dt; 
                }

                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }
        #endregion
        #region CHARGEMENT GRID

        private System.Data.DataTable _chargerGrid()
        {
            try
            {
                K_Serveur monServeur = new K_Serveur(_contexteServer);
                K_Instance monInstance = new K_Instance(_contexteInstance, monServeur.Id);
                System.Exception _ex = null;
                // Errors can also come back through _ex rather than as an exception; any table
                // returned alongside is still returned and shown.
                System.Data.DataTable dt = monInstance.GetJobHistory2(out _ex, _dateDebut, _dateFin, _errorOnly);

                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        ExceptionBox exbox = new ExceptionBox(_ex, false);
                        exbox.ShowDialog();
                    }));
                }

                return dt;
            }
            catch (Exception ex) { throw ex; }
        }
        #endregion
    }
}
