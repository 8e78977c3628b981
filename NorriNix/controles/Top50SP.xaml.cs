/*
 * Shows the fifty top stored procedures of the context's server instance in a grid, sorted by the
 * column chosen in a combo box. A sort change or the load button calls ChargerGrid, which reads
 * the server and instance names once, then starts a worker thread registered under the content id
 * and passes it the selected sort key. The worker connects, queries and disconnects, then sends
 * the busy animation, any error dialog and the resulting table back to the UI through the
 * Dispatcher.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;
using KMO;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour Top50SP.xaml
    /// </summary>
    public partial class Top50SP : UserControl
    {
        /// <summary>
        /// Server and instance names from MyContext; _isContextLoaded makes the read happen once,
        /// so later reloads reuse the first values.
        /// </summary>
        private string _contexteServer = String.Empty;
        private string _contexteInstance = String.Empty;
        /// <summary>
        /// Identifies this control when its worker threads are registered with KankuruHelper.
        /// </summary>
        private string _contentId = String.Empty;
        private bool _isContextLoaded = false;

        public Top50SP(string pContentId)
        {
            // l'id d'abord : la sélection du premier tri lance le chargement pendant InitializeComponent
            this._contentId = pContentId;
            InitializeComponent();
        }

        public void ChargerGrid()
        {
            this.ChargerContexte();

            // Each call starts a separate thread.
            Thread readHelper = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(readHelper, this._contentId);
            // The Tag of the selected ComboBoxItem is the sort column; it is read here on the UI
            // thread because the worker must not touch controls.
            string param = ((ComboBoxItem)comboBoxSort.SelectedItem).Tag.ToString();
            readHelper.Start(param);
        }

        private void ChargerContexte()
        {
            if (!this._isContextLoaded)
            {
                this._contexteServer = MyContext.GetServer();
                this._contexteInstance = MyContext.GetInstance();
                this._isContextLoaded = true;
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            this.ChargerGrid();
        }

        private void AsyncChargerGrid(object param)
        {
            // This runs on the worker thread, so every UI change goes through a Dispatcher.
            this.busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate()
                    {
                        this.busyAnimation.Visibility = System.Windows.Visibility.Visible;
                    })
                );

            string sortParam = (string)param;
            System.Data.DataTable dt = null;
            try
            {
                dt = this._chargerGrid(sortParam);
            }
            catch (Exception ex)
            {
                // On failure dt stays null, so after the dialog the grid keeps its previous table.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate()
                        {
                            ExceptionBox eb = new ExceptionBox(ex, false);
                            eb.ShowDialog();
                        })
                    );
            }

            // This hides the animation whether or not the load succeeded.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate()
                    {
                        if(dt != null)
                        {
                            this.kdg.dt = dt;
                        }
                        this.busyAnimation.Visibility = System.Windows.Visibility.Hidden;
                    })
                );
        }

        private System.Data.DataTable _chargerGrid(string param)
        {
            try
            {
                K_Serveur serveur = new K_Serveur(this._contexteServer);
                K_Instance instance = new K_Instance(this._contexteInstance, serveur.Id);
                Microsoft.SqlServer.Management.Smo.Server srv = instance.GetServer(-1, -1);
                // A null or empty sort key falls back to execution count.
                string sortByParam = "[Execution Count]";
                if (param != null && param != String.Empty)
                {
                    sortByParam = param;
                }
                DataTable res;
                // A server with a major version below 10 yields null and an informational dialog
                // instead of a query.
                if (srv.VersionMajor >= 10)
                {
                    res = KMO.KServer.GetTop50StoredProcedures(srv, sortByParam, 50);
                }
                else
                {
                    res = null;
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate()
                        {
                            ExceptionBox eb = new ExceptionBox(new Exception("This feature is only available from SQL Server 2008."), true);
                            eb.ShowDialog();
                        })
                    );
                }
                // This is skipped if the query throws.
                srv.ConnectionContext.Disconnect();
                return res;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void comboBoxSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.ChargerGrid();
        }
    }
}
