/*
 * Shows how much of the buffer pool each database of one instance uses, as a grid and a graph.
 * Server and instance come either from the three-argument constructor, which loads at once, or
 * from MyContext on the first ChargerGrid. The load runs on a registered thread: it connects
 * through SMO, reads the buffer table and disconnects. It then folds the small databases into one
 * slice and lets the dispatcher show the table and the slices together.
 */
using KankuruChart;
using KankuruLL;
using KMO;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NorriNix.controles
{
    /// <summary>
    /// Occupation du buffer pool par base
    /// </summary>
    public partial class DatabaseBuffer : UserControl
    {
        /// <summary>
        /// True once server and instance are known. The three-argument constructor or the first
        /// ChargerContexte sets it, and after that MyContext is not read again.
        /// </summary>
        private bool _isContextLoaded;
        private String _contexteServer = String.Empty;
        private String _contexteInstance = String.Empty;
        private String _contentId = String.Empty;

        /// <summary>
        /// Le contexte est lu dans MyContext au premier ChargerGrid
        /// </summary>
        public DatabaseBuffer(String pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
        }

        /// <summary>
        /// Ouvert depuis le dashboard : serveur et instance donnés, le chargement part tout de suite
        /// </summary>
        public DatabaseBuffer(String pServeur, String pInstance, String pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            _contexteServer = pServeur;
            _contexteInstance = pInstance;
            // Marked loaded so that ChargerContexte keeps the given names instead of replacing
            // them with MyContext.
            _isContextLoaded = true;
            ChargerGrid();
        }

        public void ChargerGrid()
        {
            ChargerContexte();
            System.Threading.Thread t = new System.Threading.Thread(AsyncChargerGrid);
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
                busyAnimation.Visibility = System.Windows.Visibility.Visible;
            }));

            DataTable dt;
            try
            {
                K_Serveur serveur = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance, serveur.Id);
                Server server = instance.GetServer();
                dt = KServer.GetDatabaseBuffer(server);
                server.ConnectionContext.Disconnect();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox exb = new ExceptionBox(ex, false);
                    exb.ShowDialog();
                    busyAnimation.Visibility = System.Windows.Visibility.Hidden;
                }));
                return;
            }

            // les bases à 1 % ou moins sont regroupées dans "Others"
            List<LibelleDecimal> repartition = new List<LibelleDecimal>();
            // Example: A at 50 % and 500 MB, B at 0.8 % and 8 MB, and C at exactly 1 % and 10 MB
            // give slice A plus Others at 18. The test is strictly above 1.
            decimal others = 0;
            foreach (DataRow row in dt.Rows)
            {
                // Both casts expect the size and percent columns to hold decimals.
                decimal taille = (decimal)row["Buffer Size (MB)"];
                if ((decimal)row["Buffer Percent"] > 1)
                {
                    repartition.Add(new LibelleDecimal { libelle = row["Database Name"].ToString(), valeur = taille });
                }
                else
                {
                    others = others + taille;
                }
            }
            // No Others slice is added when every database is above 1 %, or when the small ones
            // total zero.
            if (others > 0)
            {
                repartition.Add(new LibelleDecimal { libelle = "Others", valeur = others });
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The grid gets the full table, small databases included. Only the graph groups
                // them.
                kdg.dt = dt;
                MyGraph.ItemsSource = repartition;
                busyAnimation.Visibility = System.Windows.Visibility.Hidden;
            }));
        }
    }
}
