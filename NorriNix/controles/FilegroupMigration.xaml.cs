/*
 * A WPF user control that lists the non-system indexes of one SQL Server database through SMO and
 * moves the ones selected in a grid to a chosen filegroup by rebuilding them. ChargerTout fills
 * the filegroup combo synchronously, then starts a registered background thread that builds a
 * DataTable of indexes, filtered by the two check boxes, and binds it to the grid. The migration
 * button copies the selected grid rows and the combo's value into a second DataTable and hands it
 * to another thread. That thread sets each index's FileGroup, calls Recreate and logs each
 * outcome. All UI changes from these threads go through Dispatcher.BeginInvoke, and a finished
 * migration queues ChargerTout again to refresh the grid.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using System.Threading;
using System.Windows.Threading;

using KankuruLL;

using Microsoft.SqlServer;
using Microsoft.SqlServer.Management.Smo;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for FilegroupMigrator.xaml
    /// </summary>
    public partial class FilegroupMigrator : UserControl
    {
        #region Variable

        /// <summary>
        /// Server, instance and database names are read from MyContext once, in the constructor;
        /// every SMO connection and database lookup here uses them.
        /// </summary>
        private string _server;
        private string _instance;
        private string _database;

        /// <summary>
        /// Filter flags copied from the check boxes on the UI thread; _getInfoIndex reads them on
        /// the worker thread to choose clustered, nonclustered or all indexes.
        /// </summary>
        private bool _doTable;
        private bool _doIndex;

        /// <summary>
        /// Row count of the index list last built by _getInfoIndex.
        /// </summary>
        private int _nbAMigrer;

        /// <summary>
        /// Key passed to KankuruHelper.RegisterThread for each worker thread this control starts.
        /// </summary>
        private string _contentId = String.Empty;

        #endregion Variable

        #region Constructeur inti

        /// <summary>
        /// Constructeur et initialisation les combos en début de remplissage
        /// </summary>
        public FilegroupMigrator(string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;

            // The context values are captured here as strings, so this control keeps the server,
            // instance and database it was built with.
            _server = MyContext.GetServer();
            _instance = MyContext.GetInstance();
            _database = MyContext.GetDatabase();
        }

        #endregion Constructeur init

        #region Methode

        /// <summary>
        /// Méthode de chargement pour fonctionner en plus hors d'un context
        /// </summary>
        public void ChargerTout()
        {
            // The server's Id and the instance name give the SMO connection that is shared by the
            // combo load and, through the thread parameter, by the index load.
            K_Serveur serveur = new K_Serveur(_server);
            SMOConnection myConnSMO = new SMOConnection(new K_Instance(_instance, serveur.Id));

            // The check boxes are read here on the UI thread because the worker thread cannot
            // touch WPF controls; .Value throws if a box is in the indeterminate (null) state.
            _doTable = checkTable.IsChecked.Value;
            _doIndex = checkIndex.IsChecked.Value;

            try
            {
                // If the filegroup load fails, the error dialog is shown and the return skips the
                // index load entirely.
                ComboFilegroup.ItemsSource = _chargerComboFilegroup(ref myConnSMO);
            }
            catch (Exception ex)
            {
                ExceptionBox box = new ExceptionBox(ex, false);
                box.ShowDialog();
                return;
            }

            // The thread is registered under _contentId before it starts. Each check box click
            // calls ChargerTout, so several loads can be running at the same time.
            Thread myThread = new Thread(new ParameterizedThreadStart(AsyncGetInfoIndex));
            KankuruHelper.RegisterThread(myThread, _contentId);

            myThread.Start(myConnSMO);
        }

        /// <summary>
        /// List les infos des index de la base pour les afficher dans la grille et lier au combo 
        /// </summary>
        private void AsyncGetInfoIndex(object param)
        {
            // Runs on a background thread, so every control access is queued with BeginInvoke;
            // actions queued at the same priority run in the order they were queued.
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                delegate()
                {
                    busyAnimation.Visibility = Visibility.Visible;
                }
                ));

            // dt stays null if _getInfoIndex throws; the error dialog is queued and the grid keeps
            // its previous ItemsSource.
            SMOConnection myConnSMO = (SMOConnection)param;
            DataTable dt = null;
            try
            {
                dt = _getInfoIndex(ref myConnSMO);
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(
                    delegate()
                    {
                        ExceptionBox box = new ExceptionBox(ex, false);
                        box.ShowDialog();
                    }
                    ));
            }

            //liaison avec datagrid
            dataGridIndex.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                delegate()
                {
                    if (dt != null)
                        dataGridIndex.ItemsSource = dt.DefaultView;
                }
                ));

            // The spinner is hidden whether or not the load succeeded.
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                delegate()
                {
                    busyAnimation.Visibility = Visibility.Hidden;
                }
                ));
        }

        /// <summary>
        /// recupère les informations necessaire de chaque Index de la base
        /// stock le tout dans un Datatable pour lier avec le combobox,
        /// et le datagrid pour afficher les infos a migrer
        /// </summary>
        /// <param name="maConn"></param>
        /// <returns></returns>
        private DataTable _getInfoIndex(ref SMOConnection maConn)
        {
            // Column order matters: ListeIndexAMigrer reads positions 1, 2 and 7 (indexname,
            // tablename, schema) from the selected rows.
            DataTable dtInfoIndex = new DataTable();
            dtInfoIndex.Columns.Add("migrate");
            dtInfoIndex.Columns.Add("indexname");
            dtInfoIndex.Columns.Add("tablename");
            dtInfoIndex.Columns.Add("isclustered");
            dtInfoIndex.Columns.Add("filegroup");
            // The two space columns are typed decimal; the columns added without a type hold
            // strings.
            dtInfoIndex.Columns.Add("indexspaceused",Type.GetType("System.Decimal"));
            dtInfoIndex.Columns.Add("tablespaceused", Type.GetType("System.Decimal"));
            dtInfoIndex.Columns.Add("schema");
            Server smoServer = new Server(maConn.MaConnection);
            // SetDefaultInitFields makes SMO fetch these properties together with each collection,
            // instead of querying again for each object when the loops below read IsSystemObject,
            // IsClustered, FileGroup or SpaceUsed.
            smoServer.SetDefaultInitFields(typeof(Microsoft.SqlServer.Management.Smo.Table), "IsSystemObject", "Schema");
            smoServer.SetDefaultInitFields(typeof(Index), "IsSystemObject", "IsClustered", "FileGroup", "SpaceUsed");

            foreach (Microsoft.SqlServer.Management.Smo.Table Table in smoServer.Databases[_database].Tables)
            {
                if (!Table.IsSystemObject)
                {
                    foreach (Index Index in Table.Indexes)
                    {
                        if (!Index.IsSystemObject)
                        {
                            // Both boxes checked adds every non-system index; only Table adds
                            // clustered indexes; only Index adds nonclustered ones; neither adds
                            // no rows. Example: a table with one clustered and two nonclustered
                            // indexes gives 3, 1, 2 or 0 rows. Table.DataSpaceUsed is repeated on
                            // each row of the same table.
                            if (_doTable == true && _doIndex == true)
                            {
                                //filtre index et table
                                dtInfoIndex.Rows.Add(true, Index.Name, Table.Name, Index.IsClustered.ToString(), Index.FileGroup, Index.SpaceUsed, Table.DataSpaceUsed, Table.Schema);
                            }
                            else if (_doTable == true && _doIndex == false)
                            {
                                //filtre index
                                if (Index.IsClustered == true)
                                    dtInfoIndex.Rows.Add(true, Index.Name, Table.Name, Index.IsClustered.ToString(), Index.FileGroup, Index.SpaceUsed, Table.DataSpaceUsed, Table.Schema);


                            }
                            else if (_doTable == false && _doIndex == true)
                            {
                                //filtre table
                                if (Index.IsClustered == false)
                                    dtInfoIndex.Rows.Add(true, Index.Name, Table.Name, Index.IsClustered.ToString(), Index.FileGroup, Index.SpaceUsed, Table.DataSpaceUsed, Table.Schema);

                            }

                        }
                    }
                }
            }
            // nombre d'index a migrer
            _nbAMigrer = dtInfoIndex.Rows.Count;
            return dtInfoIndex;
        }

        /// <summary>
        /// Lancement du filtre table
        /// </summary>
        private void checkTable_Click(object sender, RoutedEventArgs e)
        {
            ChargerTout();
        }

        /// <summary>
        /// lancement du filtre index
        /// </summary>
        private void checkIndex_Click(object sender, RoutedEventArgs e)
        {
            ChargerTout();
        }

        /// <summary>
        /// recupère les infos des filegroups
        /// pour alimenter le combobox
        /// </summary>
        /// <param name="maConn"></param>
        /// <returns></returns>
        private List<string> _chargerComboFilegroup(ref SMOConnection maConn)
        {
            List<string> maList = new List<string>();
            // Opens a separate SMO Server object on the same connection.
            Server smoServer = new Server(maConn.MaConnection);
            FileGroupCollection fgCollection = smoServer.Databases[_database].FileGroups;
            for (int i = 0; i < fgCollection.Count; i++)
            {
                // Only filegroups that contain at least one file are offered; a filegroup with no
                // files is left out of the combo.
                if (fgCollection[i].Files.Count > 0)
                {
                    maList.Add(fgCollection[i].Name);
                }
            }

            return maList;
        }

        /// <summary>
        /// lancement du thread de migration filegroup
        /// </summary>
        private void buMigration_Click(object sender, RoutedEventArgs e)
        {
            // controle avant de lancer la migration filegroup
            // gestion des erreurs
            if (ComboFilegroup.SelectedValue == null)
            {
                // Without a selected filegroup the click only shows this message.
                // ListeIndexAMigrer relies on this check because it calls ToString on
                // SelectedValue.
                ExceptionBox box = new ExceptionBox(new Exception("You must select a filegroup"), true);
                box.ShowDialog();
                return;
            }

            // The selection is copied into a DataTable here on the UI thread, so the worker thread
            // never reads the grid or the combo.
            DataTable dtIndexAMigrer = ListeIndexAMigrer();

            Thread myThread = new Thread(new ParameterizedThreadStart(AsyncMigration));
            KankuruHelper.RegisterThread(myThread, _contentId);

            myThread.Start(dtIndexAMigrer);
        }

        /// <summary>
        /// Contient le code de migration filegroup
        /// </summary>
        /// <param name="param"></param>
        private void AsyncMigration(object param)
        {
            // Disabling the button keeps it from starting another migration until the final queued
            // action re-enables it.
            busyAnimationMigration.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(
                    delegate()
                    {
                        buMigration.IsEnabled = false;
                        busyAnimationMigration.Visibility = Visibility.Visible;
                    }
                    ));

            listViewResult.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                delegate()
                {
                    listViewResult.Items.Clear();
                }
                ));

            //affichage du résultat de la migration
            // Heure de debut de migration
            AfficherResult(DateTime.Now.ToString(), "Migration started", "#11FFFFFF");

            //Initialisation de la progress bar
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(
                delegate()
                {

                    _doTable = checkTable.IsChecked.Value;
                    _doIndex = checkIndex.IsChecked.Value;
                    //initialise la progress bar
                    ProgBar.Visibility = Visibility.Visible;
                    ProgBar.Value = 0;
                    // Maximum is the number of rows passed in, so the bar is full once every row
                    // has been counted, failed rows included.
                    ProgBar.Maximum = ((DataTable)param).Rows.Count;
                }
                ));

            //liste des index a migrer
            DataTable dtAMigrer = (DataTable)param;

            // Counts processed rows, whether they succeeded or failed.
            int compteur = 0;
            //Connection Smo
            K_Serveur serveur = new K_Serveur(_server);
            SMOConnection myConnSMO = new SMOConnection(new K_Instance(_instance, serveur.Id));

            // A new connection is opened on this thread. Only FileGroup is prefetched because it
            // is the only index property read before the change.
            Server smoServer = new Server(myConnSMO.MaConnection);
            smoServer.SetDefaultInitFields(typeof(Index), "FileGroup");
            Microsoft.SqlServer.Management.Smo.Database DB = smoServer.Databases[_database];

            // pour chaque Index a Migrer
            foreach (DataRow item in dtAMigrer.Rows)
            {
                string couleurLogLigne = "#CC92FF82";
                string resultat = String.Empty;
                try
                {
                    // The table is found by name and schema, then the index by name. If either is
                    // absent, the lookup yields null, the next property access throws, and the row
                    // is logged as an error.
                    Index Index = DB.Tables[item["tablename"].ToString(), item["schema"].ToString()].Indexes[item["indexname"].ToString()];
                    // Only indexes whose current filegroup differs are rebuilt. An index already
                    // on the chosen filegroup is just logged as such, with no Recreate.
                    if (Index.FileGroup != item["newfilegroup"].ToString())
                    {
                        //le destination est different du filegroup courrant
                        Index.FileGroup = item["newfilegroup"].ToString();
                        //recreation de l'index
                        Index.Recreate();
                        // Recreate rebuilds the index with the FileGroup set above. For a
                        // clustered index, this also moves the table's rows.
                        resultat = "Table\\Index " + item["tablename"].ToString() + "\\" + item["indexname"].ToString() + " migrate successfully to " + item["newfilegroup"].ToString() + " filegroup";
                    }
                    else
                    {
                        resultat = "Table\\Index " + item["tablename"].ToString() + "\\" + item["indexname"].ToString() + " already in the filegroup " + item["newfilegroup"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    // The error line adds the inner exception's message on a second line when
                    // there is one. The row is colored red and the loop continues with the next
                    // index.
                    resultat = "ERROR ON " + item["tablename"].ToString() + "\\" + item["indexname"].ToString() + " : " + ex.Message + Environment.NewLine + (ex.InnerException != null ? ex.InnerException.Message : String.Empty);
                    couleurLogLigne = "#FF9D8C";
                }

                // The lambda below captures the compteur variable, not its value, so a queued
                // update can show a later count; the last update still sets the bar to the total.
                compteur += 1;
                // affichage TraceResult
                AfficherResult(DateTime.Now.ToString(), resultat, couleurLogLigne);

                // progession progress bar
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(
                    delegate()
                    {
                        ProgBar.Value = compteur;
                    }
                    ));
            }

            //affichage du résultat de la migration
            AfficherResult(DateTime.Now.ToString(), "Migration finished", "#11FFFFFF");

            //Raffraichir la liste des index
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(
                delegate()
                {
                    // Queued on the UI thread so the grid shows the new filegroups; ChargerTout
                    // rereads the check boxes and starts a new load thread.
                    ChargerTout();
                }
                ));

            busyAnimationMigration.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                delegate()
                {
                    // Queued last, so it runs after the earlier progress and log updates; it
                    // re-enables the button and hides the progress controls.
                    buMigration.IsEnabled = true;
                    ProgBar.Visibility = Visibility.Hidden;
                    busyAnimationMigration.Visibility = Visibility.Hidden;
                }
                ));
        }


        /// <summary>
        /// Affiche les messages dans une liste
        /// attention c'est une liste la plus récente en 1ere position
        /// </summary>
        /// <param name="heure"></param>
        /// <param name="message"></param>
        /// <param name="couleur"></param>
        private void AfficherResult(string heure, string message, string couleur)
        {
            // Can be called from any thread because it only queues work. Each line is inserted at
            // index 0, so the newest message is on top; for example, "Migration finished" ends
            // above "Migration started".
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(
                delegate()
                {
                    //couleur a afficher
                    //#CC92FF82 OK

                    ListViewItem myLvi = new ListViewItem();
                    Label myLbl = new Label();
                    // The label text is the time, a tab, an underscore, then the message.
                    myLbl.Content = heure + "\t_" + message;
                    myLvi.Content = myLbl;
                    // BrushConverter parses the hex color: eight digits such as "#CC92FF82" are
                    // alpha then RGB, and six digits such as "#FF9D8C" are plain RGB.
                    myLvi.Background = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(couleur);
                    listViewResult.Items.Insert(0, myLvi);
                }
                ));
        }

        /// <summary>
        /// Creer une liste des index selectionner dans la grille datagrid
        /// </summary>
        /// <returns></returns>
        private DataTable ListeIndexAMigrer()
        {
            // These column names are the ones AsyncMigration reads from each row.
            DataTable dtImigrer = new DataTable();
            dtImigrer.Columns.Add("indexname");
            dtImigrer.Columns.Add("tablename");
            dtImigrer.Columns.Add("newfilegroup");
            dtImigrer.Columns.Add("schema");

            // With no selection, the table stays empty and the migration only logs its start and
            // finish lines.
            if (dataGridIndex.SelectedItems.Count > 0)
            {
                for (int i = 0; i <= dataGridIndex.SelectedItems.Count - 1; i++)
                {
                    // Only DataRowView items are copied; selected items of any other type are
                    // skipped.
                    if (dataGridIndex.SelectedItems[i].ToString() == "System.Data.DataRowView")
                    {
                        //Transtypage en Datarowview du selectedItems du datagrid récupérer
                        DataRowView result = (DataRowView)dataGridIndex.SelectedItems[i];

                        // Positions 1, 2 and 7 follow the column order set in _getInfoIndex, so
                        // reordering those columns would pass wrong names to the migration. Every
                        // row gets the same target filegroup from the combo.
                        string indexname = Convert.ToString(result.Row.ItemArray[1]);
                        string tablename = Convert.ToString(result.Row.ItemArray[2]);
                        string schema = Convert.ToString(result.Row.ItemArray[7]);

                        //Ajout du Filegroup dans la parti newfilegroup dans le datatable
                        dtImigrer.Rows.Add(indexname, tablename, ComboFilegroup.SelectedValue.ToString(),schema);
                    }
                }
            }

            return dtImigrer;
        }
        #endregion Methode
    }
}
