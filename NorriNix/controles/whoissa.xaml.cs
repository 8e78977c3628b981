/*
 * Shows the result of KMO.KServer.GetWhoIsSa for the current server and instance in a data grid.
 * ChargerGrid, called directly or by the load button, reads the context once and then starts a
 * registered worker thread. That thread runs the query through SMO and queues the grid update and
 * the busy animation changes on the UI thread. Query errors are rethrown to the worker, which
 * shows them in an ExceptionBox and leaves the grid unchanged.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Threading;
using KankuruLL;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock;
using Microsoft.Win32;
using Microsoft.SqlServer.Management.Smo;

namespace NorriNix.controles
{
    public partial class WhoIsSa : UserControl
    {
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// Guards ChargerContexte so that the server and instance are read from MyContext on the
        /// first load only.
        /// </summary>
        private bool _isContextLoaded = false;
        private string _contentId = string.Empty;

        public WhoIsSa(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
        }

        /// <summary>
        /// The context is captured on the calling thread before the worker starts, because the
        /// worker reads the context fields.
        /// </summary>
        public void ChargerGrid()
        {
            ChargerContexte();
            //thread
            Thread _chargerData = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(_chargerData, _contentId);
            _chargerData.Start();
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
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            //charger le dataTable
            DataTable dt = null;
            try
            {
                dt = _chargerGrid();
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
                // dt stays null after a failure, so the grid keeps its previous table while the
                // busy animation is still hidden.
                if (dt != null)
                {
                    kdg.dt = dt;
                }
                //master ready animation
                busyAnimation.Visibility = Visibility.Collapsed;
            }));
        }
        /// <summary>
        /// Builds the SMO connection from the captured server and instance, runs the query and
        /// disconnects before returning; exceptions reach AsyncChargerGrid.
        /// </summary>
        private DataTable _chargerGrid()
        {
            try
            {
                K_Serveur _s = new K_Serveur(_contexteServer);
                KankuruLL.K_Instance _ins = new K_Instance(_contexteInstance, _s.Id);
                Server _srv = _ins.GetServer(-1, -1);
                DataTable dt = KMO.KServer.GetWhoIsSa(_srv);
                _srv.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

    }

}
