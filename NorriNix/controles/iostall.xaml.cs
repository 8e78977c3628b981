/*
 * Shows I/O statistics for the current instance in a grid. ChargerGrid captures the server and
 * instance from the global context on first use, then starts a registered worker thread. That
 * thread connects through SMO, gets the table from KMO.KServer.GetIOStatistics and disconnects,
 * then updates the grid and busy indicator on the dispatcher.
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
    /// Logique d'interaction pour iostall.xaml
    /// </summary>
    public partial class IOStall : UserControl
    {
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// Set after the first capture, so ChargerContexte reads MyContext only once per control.
        /// </summary>
        private bool _isContextLoaded = false;
        /// <summary>
        /// Key under which the worker thread is registered with KankuruHelper.
        /// </summary>
        private string _contentId = string.Empty;

        public IOStall(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
        }

        public void ChargerGrid()
        {
            ChargerContexte();
            // The context is captured on the UI thread before the thread starts, so the worker
            // only reads the fields.
            Thread thr = new Thread(new ThreadStart(AsyncChargerGrid));
            KankuruHelper.RegisterThread(thr, _contentId);
            thr.Start();
        }

        private void ChargerContexte()
        {
            // Context is read once. Later changes to the global context do not affect this tab.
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

        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    () => { busyAnimation.Visibility = Visibility.Visible; })
                );

            System.Data.DataTable dt = null;
            try
            {
                // On failure dt stays null and the error is shown on the UI thread.
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox exbox = new ExceptionBox(ex, false);
                    exbox.ShowDialog();
                }));
            }

            // Runs even after a failure, so the busy indicator always clears. A null table leaves
            // the previous grid content in place.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (dt != null)
                {
                    // The table is handed to kdg as a whole, replacing its previous data.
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
                // The instance is resolved by name under the server's Id.
                K_Instance monInstance = new K_Instance(_contexteInstance, monServeur.Id);
                Microsoft.SqlServer.Management.Smo.Server srv = monInstance.GetServer(-1, -1);
                System.Data.DataTable dt = KMO.KServer.GetIOStatistics(srv);
                // Disconnects once the statistics table has been built.
                srv.ConnectionContext.Disconnect();

                return dt;
            }
            catch (Exception ex) { throw ex; }
        }
        #endregion
    }
}
