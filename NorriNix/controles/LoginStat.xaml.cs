/*
 * Loads two SQL Server login tables into two grids without blocking the UI. ChargerGrid reads the
 * server and instance from MyContext once, then starts two registered background threads. Each
 * thread opens an SMO server through K_Serveur and K_Instance, fetches one DataTable through
 * KMO.KServer and disconnects. It then goes back to the dispatcher to report any error and fill
 * its own grid. The two loads run in parallel and may finish in either order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;
using KMO;
using NorriNix.Properties;
using Microsoft.SqlServer.Management.Common;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using System.Threading;
using System.Windows.Threading;
using System.Data;
namespace  NorriNix.controles
{
    /// <summary>
    /// Interaction logic for LoginStat.xaml
    /// </summary>
    public partial class LoginStat : UserControl
    { 

        /// <summary>
        /// Server and instance names captured by ChargerContexte; both worker threads read them, so
        /// they must be set before the threads start.
        /// </summary>
        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;
        string _contentId = string.Empty;
        /// <summary>
        /// Set once the context has been read; later reloads reuse the same server and instance
        /// even if MyContext has changed.
        /// </summary>
        bool _isContextLoaded = false;
 
        /// <summary>
        /// pContentId is kept so each worker thread can be registered under this control's content
        /// id.
        /// </summary>
        public LoginStat(string pContentId)
        {

            InitializeComponent();
            _contentId = pContentId;
 
        }

        public void ChargerGrid()
        {
            // Must run on the calling thread before the workers start, since they read the context
            // fields without any locking.
            ChargerContexte();
            Thread t1 = new Thread(new ThreadStart(AsyncChargerGrid));

            // Each thread is registered with KankuruHelper under the content id before Start is
            // called.
            KankuruHelper.RegisterThread(t1, _contentId);
            t1.Start();

            Thread t2 = new Thread(new ThreadStart(AsyncChargerGrid2));
            KankuruHelper.RegisterThread(t2, _contentId);
            t2.Start();
 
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
            // Runs on the worker thread, so the animation is shown through its dispatcher rather
            // than set directly.
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => busyAnimation.Visibility = Visibility.Visible));

            DataTable dt = null;
            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                // The failure is shown as a modal ExceptionBox on the UI thread; dt stays null, so
                // the grid keeps its previous rows.
                this.Dispatcher.BeginInvoke(
                               DispatcherPriority.Normal,
                               new Action(
                               delegate()
                               {
                                   ExceptionBox eb = new ExceptionBox(ex, false);
                                   eb.ShowDialog();
                               }
                               ));
            }

            // Queued after any error box, this hides the animation whether the load succeeded or
            // failed, and replaces the grid data only on success.
            this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(
                    delegate()
                    {
                        if (dt != null)
                        {
                            kdgLoginStats.dt = dt;
                        }
                        busyAnimation.Visibility = Visibility.Collapsed;

                    }
                    ));
        }

        /// <summary>
        /// Runs entirely on the worker thread: resolves the server id from its name, opens the
        /// instance's SMO server, reads login statistics and disconnects. Any exception reaches
        /// AsyncChargerGrid.
        /// </summary>
        private DataTable _chargerGrid()
        {
            try
            {
                K_Serveur kserveur = new K_Serveur(_contexteServer);
                K_Instance kinst = new K_Instance(_contexteInstance, kserveur.Id);
                Microsoft.SqlServer.Management.Smo.Server svr = kinst.GetServer();
                DataTable dt = KMO.KServer.GetLoginStats(svr);
                svr.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Same flow as AsyncChargerGrid, but with its own busy animation and grid, so the two
        /// loads don't touch each other's controls.
        /// </summary>
        private void AsyncChargerGrid2()
        {
            busyAnimation2.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => busyAnimation2.Visibility = Visibility.Visible));

            DataTable dt = null;
            try
            {
                dt = _chargerGrid2();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(
                               DispatcherPriority.Normal,
                               new Action(
                               delegate()
                               {
                                   ExceptionBox eb = new ExceptionBox(ex, false);
                                   eb.ShowDialog();
                               }
                               ));
            }

            this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(
                    delegate()
                    {
                        if (dt != null)
                        {
                            kdgLoginConnection.dt = dt;
                        }
                        busyAnimation2.Visibility = Visibility.Collapsed;

                    }
                    ));
        }

       private DataTable _chargerGrid2()
        {
            try
            {
                K_Serveur kserveur = new K_Serveur(_contexteServer);
                K_Instance kinst = new K_Instance(_contexteInstance, kserveur.Id);
                Microsoft.SqlServer.Management.Smo.Server svr = kinst.GetServer();
                // The only difference from _chargerGrid: login connections are read instead of
                // login statistics.
                DataTable dt = KMO.KServer.GetLoginConnections(svr);
                svr.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
 
    }


}
