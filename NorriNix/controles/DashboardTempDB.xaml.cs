/*
 * Shows tempdb's files and its space usage for the instance held in MyContext. ChargerGrid reads
 * that context on its first call only. A registered thread then connects through SMO, runs both
 * tempdb queries, disconnects, and turns each usage row into a label/value pair. The dispatcher
 * fills the two grids and the graph in one call. On failure it shows the exception and leaves them
 * as they were.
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
    /// Fichiers de tempdb et occupation de leur espace
    /// </summary>
    public partial class DashboardTempDB : UserControl
    {
        /// <summary>
        /// Set by ChargerContexte so that server and instance are read from MyContext only once per
        /// control. Later context changes are not picked up.
        /// </summary>
        private bool _isContextLoaded;
        private String _contexteServer = String.Empty;
        private String _contexteInstance = String.Empty;
        private String _contentId = String.Empty;

        public DashboardTempDB(String pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
        }

        /// <summary>
        /// Public because the constructor starts no load, so the host has to call this.
        /// </summary>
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

            DataTable dtFiles;
            DataTable dtUsage;
            try
            {
                K_Serveur serveur = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance, serveur.Id);
                Server server = instance.GetServer();
                dtFiles = KServer.GetTempDBFiles(server);
                dtUsage = KServer.GetTempDBSpaceUsage(server);
                // Reached only when both queries returned without throwing.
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

            List<LibelleDecimal> repartition = new List<LibelleDecimal>();
            foreach (DataRow row in dtUsage.Rows)
            {
                // The cast expects the "Size (MB)" column to hold decimals. Each usage row becomes
                // one slice, labelled by its Usage value.
                repartition.Add(new LibelleDecimal { libelle = row["Usage"].ToString(), valeur = (decimal)row["Size (MB)"] });
            }

            // Grids and graph are set together in one dispatcher call, so they always show the
            // same load.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                kdgFiles.dt = dtFiles;
                kdgUsage.dt = dtUsage;
                MyGraph.ItemsSource = repartition;
                busyAnimation.Visibility = System.Windows.Visibility.Hidden;
            }));
        }
    }
}
