/*
 * Loads an audit table for the current server, instance and database into a data grid without
 * blocking the UI. ChargerGrid reads the context once, then starts a worker thread registered
 * under this control's content id. The worker shows a busy indicator, runs the query through K_Sql
 * and shows any exception in a dialog. It then binds the table and hides the indicator back on the
 * UI thread. Because the context is read only on the first load, later clicks reuse the first
 * server, instance and database.
 */
namespace NorriNix.controles
{
    using KankuruLL;
    using System;
    using System.Data;
    using System.CodeDom.Compiler;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Threading;
    using System.Threading;

    public partial class AuditBadClusterIndex : UserControl
    {
        /// <summary>
        /// Set by ChargerContexte after the first read; the three context fields stay fixed from
        /// then on.
        /// </summary>
        bool _isContextLoaded = false;
        string _contentId;
        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;
        string _contexteDb = string.Empty;


        public AuditBadClusterIndex(string pContenId)
        {
            this.InitializeComponent();
            _contentId = pContenId;
        }

        public void ChargerGrid()
        {
            ChargerContexte();

            Thread thLoadBrowserItem = new Thread(AsyncChargerGrid);

            KankuruHelper.RegisterThread(thLoadBrowserItem, _contentId);
            thLoadBrowserItem.Start();

        }

        
        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _contexteDb = MyContext.GetDatabase();
                _isContextLoaded = true;
            }
        }

        #region Events



        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }
        #endregion

        private void AsyncChargerGrid()
        {
            // This runs on the worker thread, so the busy indicator is changed through its
            // dispatcher instead of being set directly.
            this.busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
            {
                this.busyAnimation.Visibility = Visibility.Visible;
            }));

            
            DataTable dt = null;
            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    ExceptionBox box = new ExceptionBox(ex,false);
                    box.ShowDialog();
                }));
            }
            


            // On failure dt stays null, so the grid keeps its previous rows and only the busy
            // indicator is hidden.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
            {
                if (dt != null)
                {
                    this.dataGrid1.ItemsSource = dt.DefaultView;
                }

                this.busyAnimation.Visibility = Visibility.Hidden;

               

            }));


        }

        private DataTable _chargerGrid()
        {
            try
            {
                KankuruLL.K_Serveur server = new K_Serveur(_contexteServer);
                // The instance is built from the server's Id, so the server object has to be
                // created first.
                KankuruLL.K_Instance instance = new K_Instance(_contexteInstance, server.Id);
                KankuruLL.K_Sql sql = new KankuruLL.K_Sql();
                sql.OuvreConnection(instance, _contexteDb);
                DataTable dt = sql.k_Audit_BadClusterIndex();
                sql.FermeConnection();
                return dt;



            }
            catch (Exception e)
            {
                throw e;
            }
           
        }
    }
}
