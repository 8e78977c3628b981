/*
 * Loads a table of expensive indexes for one database into the kdg grid on a background thread.
 * ChargerGrid, called directly or from the loader button, reads the server, instance and database
 * names from MyContext on its first call and caches them. It then starts a thread registered under
 * the content id. That thread shows the busy animation, queries through SMO, and sends the result
 * or any error back to the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;


namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour ExpensiveIndex.xaml
    /// </summary>
    public partial class ExpensiveIndex : UserControl
    {
        #region attributs

        /// <summary>
        /// Set by the first ChargerContexte call; later loads reuse the cached names, so later
        /// changes in MyContext do not reach this control.
        /// </summary>
        private bool _isContextLoaded = false;

        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        private string _contexteDatabase = string.Empty; 

        private string _contentId = string.Empty; 

        #endregion


        /// <summary>
        /// pContentId is used only to register each loading thread with
        /// KankuruHelper.RegisterThread.
        /// </summary>
        public ExpensiveIndex(string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;
        }



        /// <summary>
        /// Each call starts a new thread; the context is cached before it starts so the worker only
        /// reads fields.
        /// </summary>
        public void ChargerGrid()
        {
            ChargerContexte();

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
                _contexteDatabase = MyContext.GetDatabase();

                _isContextLoaded = true;
            }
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
            // Runs on the worker thread, so every control access is queued through BeginInvoke
            // rather than done directly.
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
                // On failure dt stays null, so the callback below leaves kdg's previous data in
                // place while the error is shown in an ExceptionBox.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox boite = new ExceptionBox(ex, false);
                    boite.ShowDialog();
                }));
            }

            // Queued in every case, so the busy animation is hidden whether the query succeeded or
            // failed.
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

                // The database is looked up by name in s.Databases from the cached context, and
                // the connection is disconnected once the table is built.
                Microsoft.SqlServer.Management.Smo.Server s = instance.GetServer(-1, -1);
                DataTable dt = KMO.KDatabase.GetExpensiveIndexes(s.Databases[_contexteDatabase]);
                s.ConnectionContext.Disconnect();

                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
    }
}
