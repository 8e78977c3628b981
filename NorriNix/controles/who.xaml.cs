/*
 * Shows the result of KMO.KServer.GetWho for the current server and instance in a data grid,
 * loading it on a registered worker thread. The constructor reads the server and instance from
 * MyContext at creation, and both ChargerGrid and the load button start the same AsyncChargerGrid
 * thread. That thread runs the query through _chargerGrid, which reports failures through an out
 * parameter instead of throwing. It then queues the grid update, any error dialog and the end of
 * the busy animation on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour Who.xaml
    /// </summary>
    public partial class Who : UserControl
    {
        #region FIELDS
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        private string _contentId;
        #endregion FIELDS

        #region CONSTRUCTORS
        public Who(string pContentId)
        {
            InitializeComponent();
            // The context is read once here at construction, so every later load uses this server
            // and instance.
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
            _contentId = pContentId;
        }

        #endregion CONSTRUCTORS

        #region METHODS

        public void ChargerGrid()
        {
            // debut du chargement des donnees
            Thread _chargerData = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(_chargerData, _contentId);

            _chargerData.Start();
        }

        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            DataTable dt = null;
            
            Exception _ex = null;
            try
            {
                // _chargerGrid catches its own exceptions and returns them in _ex along with a
                // table.
                dt = _chargerGrid(out _ex);
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    ExceptionBox _eb = new ExceptionBox(ex, false);
                    _eb.ShowDialog();
                }));
            }
            // affichage dans le Datagrid
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                // The error dialog is queued as a further dispatcher operation, so it opens only
                // after this callback has set the grid and hidden the busy animation.
                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                    {
                        ExceptionBox _eb = new ExceptionBox(_ex, false);
                        _eb.ShowDialog();
                    }));
                }
                // After a failure dt holds whatever was assigned before the exception, which is
                // the empty table when the query itself failed, so the grid is still replaced.
                if (dt != null)
                {
                    kdg.dt = dt;
                }
                //master ready animation
                busyAnimation.Visibility = Visibility.Collapsed;
            }));
        }
        /// <summary>
        /// Connects through SMO, runs GetWho, disconnects and returns the table; any exception is
        /// stored in _ex instead of being thrown.
        /// </summary>
        private DataTable _chargerGrid(out Exception _ex)
        {
            _ex = null;
            DataTable dt = new DataTable();
            try
            {
                K_Serveur _server = new K_Serveur(_contexteServer);
                KankuruLL.K_Instance _instance = new K_Instance(_contexteInstance, _server.Id);
                Microsoft.SqlServer.Management.Smo.Server _srv = _instance.GetServer(-1, -1);
                dt = KMO.KServer.GetWho(_srv);
                _srv.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            return dt;
        }
        /// <summary>
        /// Repeats the steps of ChargerGrid directly instead of calling it.
        /// </summary>
        private void BuLoader_Click(object sender, EventArgs e)
        {
            // debut du chargement des donnees
            Thread _chargerData = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(_chargerData, _contentId);
            _chargerData.Start();
        }
        #endregion METHODS
    }
}
