/*
 * Lists the patch level of every registered instance. The constructor starts a load at once, and
 * the loader button reruns it. On a registered thread the code walks the instance list and asks
 * each instance for its version row. It builds a table with one row per instance, which the
 * dispatcher then assigns to the grid.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Niveau de mise à jour de chaque instance enregistrée : version, niveau (RTM, SPn) et mise à jour (CUn),
    /// lus sur les instances elles-mêmes.
    /// </summary>
    public partial class DashboardUpToDate : UserControl
    {
        /// <summary>
        /// Content id under which each loading thread is registered.
        /// </summary>
        private string _contentId;

        /// <summary>
        /// Le chargement démarre aussitôt
        /// </summary>
        public DashboardUpToDate(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            ChargerGrid();
        }

        private void ChargerGrid()
        {
            System.Threading.Thread t = new System.Threading.Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start();
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }

        /// <summary>
        /// Sur un thread : une ligne par instance, l'erreur de connexion dans la colonne Error
        /// </summary>
        private void AsyncChargerGrid()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            // Columns are added by name only, so they take their default string type and accept
            // whatever the version query returns.
            DataTable dt = new DataTable();
            dt.Columns.Add("Instance");
            dt.Columns.Add("Version");
            dt.Columns.Add("Level");
            dt.Columns.Add("Update Level");
            dt.Columns.Add("Error");
            try
            {
                // Each row of the instance list must carry "id" as an int and a "Name".
                foreach (DataRow instance in ToolBox.GetInstanceListWithServerName().Rows)
                {
                    Exception myException;
                    DataTable version = new K_Instance((int)instance["id"]).GetNiveauVersion(out myException);
                    DataRow ligne = dt.NewRow();
                    ligne["Instance"] = instance["Name"];
                    // A connection error fills only that instance's Error column and the loop goes
                    // on. One unreachable instance therefore does not hide the others.
                    if (myException != null)
                    {
                        ligne["Error"] = myException.Message;
                    }
                    else
                    {
                        // Only the first row of the version table is read.
                        ligne["Version"] = version.Rows[0]["version"];
                        ligne["Level"] = version.Rows[0]["niveau"];
                        ligne["Update Level"] = version.Rows[0]["niveauMaj"];
                    }
                    dt.Rows.Add(ligne);
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-instance out parameter drops the whole table. The
                // grid keeps its previous content and the exception is shown.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    busyAnimation.Visibility = Visibility.Hidden;
                    ExceptionBox exb = new ExceptionBox(ex, false);
                    exb.ShowDialog();
                }));
                return;
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                kdg.dt = dt;
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }
    }
}
