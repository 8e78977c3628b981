/*
 * Shows the plan cache of the server and instance taken from the shared context as a grid. The
 * constructor reads that context once, then starts a background thread registered under the
 * content id. The thread fetches the plan cache table through SMO, turns each row into a
 * PlanCacheRow with computed costs, and converts the list back into a DataTable. Every change to
 * the busy animation, the grid or the error dialog is posted to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour PlanCache.xaml
    /// </summary>
    public partial class PlanCache : UserControl
    {

        /// <summary>
        /// Guards LoadContext so the server and instance names are read from MyContext only once
        /// per control.
        /// </summary>
        private bool _isContextLoaded = false;
        private string _contentId = string.Empty;
        private string _contextServer = string.Empty;
        private string _contextInstance = string.Empty;


        /// <summary>
        /// Filled by the worker thread; rows are only appended, never cleared.
        /// </summary>
        private List<PlanCacheRow> lpcrActual = new List<PlanCacheRow>();

        public PlanCache(string pContentId)
        {
            _contentId = pContentId;
            InitializeComponent();
            LoadData();
        }

        private void LoadData()
        {
            LoadContext();
            // The context fields are set before the thread starts, so the worker only reads stored
            // strings.
            Thread newThread = new Thread(AsyncLoadData);
            KankuruHelper.RegisterThread(newThread, _contentId);
            newThread.Start();
        }
        private void LoadContext()
        {
            if (!_isContextLoaded)
            {
                _contextServer = MyContext.GetServer();
                _contextInstance = MyContext.GetInstance();
                _isContextLoaded = true;
            }
        }


        private void AsyncLoadData()
        {
            #region busyanimation
            //on démarre busyAnimation
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            #endregion

            DataTable dtPlan = null;
            DataTable dtCost = null;

            try
            {
                K_Serveur ks = new K_Serveur(_contextServer);
                K_Instance ki = new K_Instance(_contextInstance, ks.Id);
                Microsoft.SqlServer.Management.Smo.Server server = ki.GetServer();
                dtPlan = KMO.KServer.GetPlanCache(server);
                // The connection is closed as soon as the table is fetched; the mapping below uses
                // only the DataTable.
                server.ConnectionContext.Disconnect();

                foreach (DataRow row in dtPlan.Rows)
                {
                    PlanCacheRow pcr = new PlanCacheRow();
                    pcr.Query = row["text"].ToString();
                    pcr.PlanType = row["Plan Type"].ToString();
                    pcr.QueryType = row["Query Type"].ToString();
                    // A value that long.Parse rejects throws into the catch below, so the grid
                    // gets no data.
                    pcr.UseCount = long.Parse(row["Use Count"].ToString());
                    pcr.Plan = row["Query Plan"].ToString();
                    pcr.CalculateCost();
                    lpcrActual.Add(pcr);
                }
                dtCost = KankuruHelper.ToDataTable<PlanCacheRow>(lpcrActual);
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                {
                    ExceptionBox eb = new ExceptionBox(ex, false);
                    eb.ShowDialog();
                }));
            }

            // Runs after success or failure; on failure dtCost is still null, so the grid receives
            // null and the animation is hidden either way.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                kdgPlan.dt = dtCost;
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        
    }
}
