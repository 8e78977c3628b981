/*
 * Reads the default trace of the instance in MyContext between two dates picked in the interface.
 * The pickers start on a window around the current time. ChargerGrid computes the range from them
 * on the interface thread and stores it in two fields. A registered thread then queries the
 * instance with that range, and the dispatcher shows the result table. Query errors appear in an
 * ExceptionBox.
 */
using System;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Événements de la trace par défaut de l'instance entre deux dates.
    /// </summary>
    public partial class DefaultTrace : UserControl
    {
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        private string _contentId = string.Empty;
        private bool _isContextLoaded;
        /// <summary>
        /// Range bounds, written by CalculPlageDate on the interface thread and read by the loading
        /// thread started right after.
        /// </summary>
        private DateTime _dateDebut;
        private DateTime _dateFin;

        public DefaultTrace(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            FixerValeurDefaut();
        }

        /// <summary>
        /// De 12 heures avant à une heure après maintenant, à l'heure pleine
        /// </summary>
        private void FixerValeurDefaut()
        {
            // Example at 14:37: the start is today with hour 2 and the end is today with hour 15.
            // At 23:30 the end falls on the next day, with hour 0.
            DateTime debut = DateTime.Now.AddHours(-12);
            datePickerMin.SelectedDate = debut.Date;
            timePickerMin.SetTime(debut.Hour.ToString());

            DateTime fin = DateTime.Now.AddHours(1);
            datePickerMax.SelectedDate = fin.Date;
            timePickerMax.SetTime(fin.Hour.ToString());
        }

        private void CalculPlageDate()
        {
            // The date part plus the picker's hour and minutes, so day D with 2 and 15 gives D
            // 02:15. Both dates must be set, which ChargerGrid checks before calling this.
            _dateDebut = datePickerMin.SelectedDate.Value.AddHours(timePickerMin.getHeure()).AddMinutes(timePickerMin.getMinute());
            _dateFin = datePickerMax.SelectedDate.Value.AddHours(timePickerMax.getHeure()).AddMinutes(timePickerMax.getMinute());
        }

        /// <summary>
        /// Les dates sont lues ici, sur le thread de l'interface, avant le thread de chargement
        /// </summary>
        public void ChargerGrid()
        {
            ChargerContexte();
            // With either date missing, nothing loads and no message is shown.
            if (!datePickerMin.SelectedDate.HasValue || !datePickerMax.SelectedDate.HasValue)
                return;
            CalculPlageDate();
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

        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            // Stays null when the load throws, so the grid keeps its previous table.
            DataTable dt = null;
            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(ex, false);
                    eb.ShowDialog();
                }));
            }

            // Runs in every case, so the busy animation is hidden after both success and failure.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (dt != null)
                {
                    kdg.dt = dt;
                }
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        private DataTable _chargerGrid()
        {
            K_Serveur serveur = new K_Serveur(_contexteServer);
            K_Instance instance = new K_Instance(_contexteInstance, serveur.Id);
            Exception _ex;
            // The query reports its failure through the out parameter. The returned table is still
            // shown when it is not null.
            DataTable dt = instance.GetDefaultTrace(out _ex, _dateDebut, _dateFin);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(_ex, false);
                    eb.ShowDialog();
                }));
            }
            return dt;
        }
    }
}
