/*
 * Shows the indexes of one table in two linked grids: their structure (key and included columns,
 * filter, flags, size) and their usage counters, with deltas against a saved snapshot. ChargerTout
 * reads the filter and shows the snapshot date. It then starts two registered worker threads. One
 * reads index metadata through SMO. The other reads the current counters, compares them with the
 * stored history and then overwrites that history. Each thread sends its result and busy-indicator
 * changes back through the dispatcher. Selecting a row in either grid selects the row with the
 * same index name in the other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Threading;
using KankuruLL;
using Microsoft.SqlServer.Management.Smo.Broker;
using System.Text.RegularExpressions;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour IndexInfo.xaml
    /// </summary>
    public partial class IndexInfo : UserControl
    {
        /// <summary>
        /// Key under which every worker thread of this control is registered with KankuruHelper.
        /// </summary>
        private string _contentId = string.Empty;
        private string _server;
        private string _instance;
        private string _database;
        private string _tableSS;
        private string _schema;
        /// <summary>
        /// Regular expression from TxtFiltre, copied on the UI thread so the index thread never
        /// reads the text box.
        /// </summary>
        private string _filtre;

        public IndexInfo(string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;

            // The context is captured once here, so later changes to the global context do not
            // retarget this control. Queries rebuild the qualified name as _schema + "." +
            // _tableSS.
            _server = MyContext.GetServer();
            _instance = MyContext.GetInstance();
            _database = MyContext.GetDatabase();
            _tableSS = MyContext.GetTableWithoutSchema();
            _schema = MyContext.GetSchemaTable();
        }

        #region BUTTON

        /// <summary>
        /// Every click reloads both grids and picks up the current filter text.
        /// </summary>
        private void BuLoader_Click(object sender, System.EventArgs e)
        {
            ChargerTout();
        }

        #endregion

        #region GESTION GRID : INFO

        /// <summary>
        /// Setup and thread start happen on the UI thread; the two loads then run in parallel with
        /// no ordering between them.
        /// </summary>
        public void ChargerTout()
        {
            try
            {
                // Read here because _getInfoIndex runs on a worker thread and uses _filtre, not
                // the control.
                _filtre = TxtFiltre.Text;
                K_Serveur monServ = new K_Serveur(_server);
                K_Instance monInst = new K_Instance(_instance, monServ.Id);

                // This connection goes only to the index thread, which closes it. The usage thread
                // opens its own connections from the K_Instance.
                KankuruLL.SMOConnection maConn = new KankuruLL.SMOConnection(monInst, -1, -1);

                // Runs before the usage thread replaces the saved snapshot, so the label shows the
                // date of the snapshot the deltas are computed against.
                _chargerLastDate();

                // Each thread is registered under _contentId before it starts.
                Thread thr = new Thread(new ParameterizedThreadStart(AsyncGetInfoIndex));
                KankuruHelper.RegisterThread(thr, _contentId);
                thr.Start(maConn);

                Thread thr2 = new Thread(new ParameterizedThreadStart(AsyncChargerUsage));
                KankuruHelper.RegisterThread(thr2, _contentId);
                thr2.Start(monInst);
            }
            catch (Exception ex)
            {
                // Only covers setup and thread start; failures inside the threads are reported by
                // their own methods.
                ExceptionBox exbox = new ExceptionBox(ex, false);
                exbox.ShowDialog();
            }
        }

        /// <summary>
        /// Posts three dispatcher calls at the same priority (show busy, set the grid, hide busy),
        /// so they run in that order.
        /// </summary>
        private void AsyncGetInfoIndex(object param)
        {
            busyAnimation.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    () => { busyAnimation.Visibility = Visibility.Visible; })
                );

            KankuruLL.SMOConnection myConn = (KankuruLL.SMOConnection)param;
            System.Data.DataTable dt = null;

            try
            {
                // On failure dt stays null, the error box is queued and the grid keeps its
                // previous rows.
                dt = _getInfoIndex(ref myConn);
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox exbox = new ExceptionBox(ex, false);
                    exbox.ShowDialog();
                }));
            }

            dataGridInfo.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (dt != null)
                {
                    dataGridInfo.ItemsSource = dt.DefaultView;
                }
            }));

            busyAnimation.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    () => { busyAnimation.Visibility = Visibility.Hidden; })
                );
        }

        /// <summary>
        /// Builds one row per index whose columns match _filtre. Every column except spaceUsed is
        /// untyped, so values are stored as text. The ref connection is only read and is closed at
        /// the end.
        /// </summary>
        private System.Data.DataTable _getInfoIndex(ref KankuruLL.SMOConnection maConn)
        {
            System.Data.DataTable dtIndex = new System.Data.DataTable();
            dtIndex.Columns.Add("indexname");
            dtIndex.Columns.Add("keys");
            dtIndex.Columns.Add("include");
            dtIndex.Columns.Add("FilterDefinition");
            dtIndex.Columns.Add("isclustered");
            dtIndex.Columns.Add("isunique");
            dtIndex.Columns.Add("IsPartitioned");
            dtIndex.Columns.Add("FillFactor");
            dtIndex.Columns.Add("IsDisabled");
            // Typed as Decimal so the size sorts as a number instead of as text.
            dtIndex.Columns.Add("spaceUsed", System.Type.GetType("System.Decimal"));
            
            Server srv = new Server(maConn.MaConnection);
            // Database looked up by the context name on the server bound to the given connection.
            Microsoft.SqlServer.Management.Smo.Database db = srv.Databases[_database];
            // Preloading these properties lets the loop below read them without fetching each
            // object's properties separately.
            srv.SetDefaultInitFields(typeof(Index), new string[] { "IsClustered", "IsUnique", "IsPartitioned", "FillFactor", "IsDisabled", "SpaceUsed" });
            // Lets the inner loop read name, inclusion and sort direction without a per-column
            // fetch.
            srv.SetDefaultInitFields(typeof(IndexedColumn), new string[] { "Name", "IsIncluded", "Descending" });

            // Pour la clause "WHERE" : (Iif fonctionne uniquement à partir de SQL 2008 (Indexes créés avec la version >= 100))
            CompatibilityLevel cLvl = db.CompatibilityLevel;
            // Compatibility level number. It gates both the FilterDefinition init-field request
            // and the read of that property further down.
            int vers = 0;
            // Turns the enum name into its number, e.g. Version90 → 90 and Version100 → 100. If
            // parsing fails, vers stays 0 and filters are treated as unavailable.
            int.TryParse(cLvl.ToString().Replace("Version", ""), out vers);
            if (vers >= 100)
            {
                srv.SetDefaultInitFields(typeof(Index), new string[] { "FilterDefinition" });
            } 

            // The table is looked up by name and schema separately.
            Microsoft.SqlServer.Management.Smo.Table tab = db.Tables[_tableSS, _schema];

            // Each index yields at most one row, in the order of the Indexes collection.
            foreach (Index index in tab.Indexes)
            {
                // found turns true when any column name matches. An empty pattern matches every
                // name, and an invalid pattern makes Regex throw, which aborts the whole load and
                // is reported by AsyncGetInfoIndex.
                Boolean found = false;
                string ici = string.Empty;
                string inc = string.Empty;
                //Searching over all related columns/name
                foreach (IndexedColumn col in index.IndexedColumns)
                {                    
                    // The filter is a regular expression, matched case-insensitively against key
                    // and included column names. The index name is not tested.
                    if (Regex.Match(col.Name, _filtre, RegexOptions.IgnoreCase).Success)
                    {
                        found = true;
                    }
                    // Key columns go to ici, in index order. Included columns go to inc with no
                    // direction tag.
                    if (!col.IsIncluded)
                    {
                        if (col.Descending)
                        {
                            // Descending key columns are tagged "(-)", e.g. keys "Id,
                            // CreatedOn(-)".
                            ici += col.Name + "(-), "; 
                        }
                        else 
                        {
                            ici += col.Name + ", "; 
                        }
                    }
                    else
                    {
                        inc += col.Name + ", ";
                    }
                }

                // Drops the trailing separator. An empty list stays empty.
                if (ici.EndsWith(", ")) { ici = ici.Substring(0, ici.Length - 2); }
                // E.g. inc "Name, Email, " becomes "Name, Email".
                if (inc.EndsWith(", ")) { inc = inc.Substring(0, inc.Length - 2); }

                // The explicit empty check also keeps indexes that have no indexed columns, which
                // the regex test alone would drop.
                if (found || _filtre == string.Empty)
                {
                    // Stays empty when the level is below 100 or the index has no filter.
                    string fd = string.Empty;
                    // Same level test as the init-field request above. Below 100 the filter column
                    // stays empty.
                    if (vers >= 100)
                    {
                        fd = index.FilterDefinition;
                    }
                    // Values are stored in column order. Booleans and the fill factor become text.
                    // SMO reports SpaceUsed in kilobytes, so dividing by 1024 and rounding gives
                    // megabytes, e.g. 1536 becomes 1.5.
                    dtIndex.Rows.Add(
                        index.Name,
                        ici,
                        inc,
                        fd,
                        index.IsClustered,
                        index.IsUnique,
                        index.IsPartitioned,
                        index.FillFactor,
                        index.IsDisabled,
                        Math.Round(index.SpaceUsed / 1024.0, 1)
                    );
                }
            }
            // Closes the connection created in ChargerTout. It is reached only when no exception
            // occurs above.
            maConn.Deconnecter();

            return dtIndex;
        }

        /// <summary>
        /// Tints rows of disabled indexes while the grid creates them. Rows whose item is not a
        /// DataRowView are left as they are.
        /// </summary>
        private void dataGridInfo_LoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            System.Data.DataRowView dr = e.Row.Item as System.Data.DataRowView;
            if (dr != null)
            {
                // The column was added without a type, so it holds the boolean as the text "True".
                if (dr.Row["IsDisabled"].ToString() == "True")
                {
                    e.Row.Background = new SolidColorBrush(Colors.BlanchedAlmond);
                }
            }
        }

        #endregion

        #region GESTION GRID : USAGE

        /// <summary>
        /// Runs synchronously on the UI thread from ChargerTout, before the usage thread can
        /// overwrite the snapshot. The parameterless OuvreConnection opens the connection that
        /// holds the history, not the monitored instance.
        /// </summary>
        private void _chargerLastDate()
        {
            K_Sql monK_Sql = new K_Sql();
            monK_Sql.OuvreConnection();

            // Server, instance, database and "schema.table" form the key. The history read, delete
            // and insert in _chargerUsage use the same key.
            DateTime lastdate = monK_Sql.k_IndexUsageHistoryLastStat(_server, _instance, _database, _schema + "." + _tableSS);
            // MinValue means no snapshot exists yet. The label then keeps its current content.
            if (lastdate != DateTime.MinValue)
            {
                LblLastDate.Content = "Evolution of Index usage since " + lastdate.ToString();
            }
        }

        /// <summary>
        /// Worker-thread body for the usage grid. The K_Instance arrives as the thread parameter.
        /// </summary>
        private void AsyncChargerUsage(object param)
        {
            busyAnimationUsage.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    () => { busyAnimationUsage.Visibility = Visibility.Visible; })
                );

            K_Instance monInst = (K_Instance)param;
            System.Data.DataTable dt = null;

            try
            {
                // Failures are shown on the UI thread. The grid then keeps its previous content,
                // but the busy indicator is still hidden.
                dt = _chargerUsage(ref monInst);
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox exbox = new ExceptionBox(ex, false);
                    exbox.ShowDialog();
                }));
            }

            // One dispatcher call both sets the grid and hides the indicator, so the indicator
            // clears whether or not the load succeeded.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (dt != null)
                {
                    dataGridUsage.ItemsSource = dt.DefaultView;
                }

                busyAnimationUsage.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Reads the current counters from the monitored database and the saved counters from the
        /// history store. It builds a table of current values, deltas and a colour per index, then
        /// replaces the saved counters with the current ones.
        /// </summary>
        private System.Data.DataTable _chargerUsage(ref K_Instance _monInstance)
        {
            try
            {
                K_Sql monK_Sql = new K_Sql();
                // Current counters come from the target instance and database. The history below
                // uses the parameterless connection instead.
                monK_Sql.OuvreConnection(_monInstance, _database);
                System.Data.DataTable dt = monK_Sql.k_IndexUsage(_schema + "." + _tableSS);
                monK_Sql.FermeConnection();

                System.Data.DataTable dtHisto;
                K_Sql monK_Sql2 = new K_Sql();
                monK_Sql2.OuvreConnection();
                dtHisto = monK_Sql2.k_IndexUsageHistory(_server, _instance, _database, _schema + "." + _tableSS);
                monK_Sql2.FermeConnection();

                // Counter columns are Int64 so they sort numerically. The string values assigned
                // below are converted to the column type on assignment, and non-numeric text
                // throws.
                System.Data.DataTable dt2 = new System.Data.DataTable();
                dt2.Columns.Add("indexname");
                dt2.Columns.Add("user_updates", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("user_updates_h", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("system_updates", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("system_updates_h", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("user_seeks", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("user_seeks_h", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("user_scans", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("user_scans_h", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("user_lookups", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("user_lookups_h", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("totread", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("totread_h", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("readwrite", System.Type.GetType("System.Int64"));
                dt2.Columns.Add("statdate", System.Type.GetType("System.DateTime"));
                dt2.Columns.Add("couleur", System.Type.GetType("System.String"));


                // parcours de ressource
                foreach (System.Data.DataRow dr in dt.Rows) // UserTableUsageStat
                {
                    System.Data.DataRow newDr = dt2.NewRow();
                    newDr["indexname"] = dr["indexname"].ToString();
                    newDr["user_updates"] = dr["user_updates"].ToString();
                    newDr["system_updates"] = dr["system_updates"].ToString();
                    newDr["user_seeks"] = dr["user_seeks"].ToString();
                    newDr["user_scans"] = dr["user_scans"].ToString();
                    newDr["user_lookups"] = dr["user_lookups"].ToString();
                    newDr["totread"] = dr["totread"].ToString();
                    newDr["readwrite"] = dr["readwrite"].ToString();

                    // An unparsable statdate gives DateTime.MinValue.
                    DateTime date = DateTime.MinValue;
                    DateTime.TryParse(dr["statdate"].ToString(), out date);
                    newDr["statdate"] = date;

                    // Every history row is scanned for each index. If two history rows share a
                    // name, the last one's deltas win.
                    foreach (System.Data.DataRow drHisto in dtHisto.Rows) // UserTableUsageStatHistory
                    {
                        // Rows are paired by index name. Without a matching history row, the _h
                        // columns stay DBNull.
                        if (drHisto["index_name"].ToString() == dr["indexname"].ToString())
                        {
                            long user_updates_h = 0;
                            long system_updates_h = 0;
                            long user_seeks_h = 0;
                            long user_scans_h = 0;
                            long user_lookups_h = 0;
                            long user_access_h = 0;

                            // TryParse leaves 0 for empty or unparsable saved values, so the delta
                            // then equals the current count.
                            long.TryParse(drHisto["user_updates"].ToString(), out user_updates_h);
                            long.TryParse(drHisto["system_updates"].ToString(), out system_updates_h);
                            long.TryParse(drHisto["user_seeks"].ToString(), out user_seeks_h);
                            long.TryParse(drHisto["user_scans"].ToString(), out user_scans_h);
                            long.TryParse(drHisto["user_lookups"].ToString(), out user_lookups_h);
                            long.TryParse(drHisto["total_user_access"].ToString(), out user_access_h);

                            // Delta since the snapshot, e.g. 150 seeks now and 100 saved gives 50.
                            newDr["user_updates_h"] = long.Parse(dr["user_updates"].ToString()) - user_updates_h;
                            // long.Parse on an empty current value throws and fails the whole
                            // load. A delta is negative when the current count is below the saved
                            // one, e.g. 40 now and 100 saved gives -60.
                            newDr["system_updates_h"] = long.Parse(dr["system_updates"].ToString()) - system_updates_h;
                            newDr["user_seeks_h"] = long.Parse(dr["user_seeks"].ToString()) - user_seeks_h;
                            newDr["user_scans_h"] = long.Parse(dr["user_scans"].ToString()) - user_scans_h;
                            newDr["user_lookups_h"] = long.Parse(dr["user_lookups"].ToString()) - user_lookups_h;
                            // The saved total_user_access is the baseline for totread, since the
                            // insert below stores totread in that slot.
                            newDr["totread_h"] = long.Parse(dr["totread"].ToString()) - user_access_h;
                        }
                    }

                    // The brush's text form, e.g. "#00FFFFFF" for transparent, is what the column
                    // stores.
                    newDr["couleur"] = new SolidColorBrush(Colors.Transparent).ToString();
                    // Locals default to 0 so failed parses fall back to zero.
                    long user_updates = 0;
                    long totread = 0;
                    long user_update_h = 0;
                    long totread_h = 0;
                    // DBNull deltas count as 0, so an index without history never gets the second
                    // colour.
                    long.TryParse(dr["user_updates"].ToString(), out user_updates);
                    long.TryParse(dr["totread"].ToString(), out totread);
                    long.TryParse(newDr["user_updates_h"].ToString(), out user_update_h);
                    long.TryParse(newDr["totread_h"].ToString(), out totread_h);
                    // Red: written to but never read since the counters started. Almond: written
                    // to but not read since the snapshot. Red takes precedence.
                    if (totread == 0 && user_updates > 0)
                    {
                        // E.g. totread 0 with user_updates 12 turns the row red whatever the
                        // deltas are.
                        newDr["couleur"] = new SolidColorBrush(Colors.Red).ToString();
                    }
                    else if (totread_h == 0 && user_update_h > 0)
                    {
                        // E.g. totread 500, totread_h 0 and user_updates_h 3 gives BlanchedAlmond.
                        newDr["couleur"] = new SolidColorBrush(Colors.BlanchedAlmond).ToString();
                    }

                    dt2.Rows.Add(newDr);
                }

                // The snapshot is replaced only after dt2 was built from the old one. Delete then
                // insert leaves one row per index, holding the current counters.
                monK_Sql2.OuvreConnection();
                // Removes every saved row for this table before the current counters are written
                // back.
                monK_Sql2.K_IndexUsageHistory_Delete(_server, _instance, _database, _schema + "." + _tableSS);

                foreach (System.Data.DataRow dr in dt.Rows) // UserTableUsageStat
                {
                    // One history row per current index, holding the raw text of the current
                    // counters.
                    monK_Sql2.K_IndexUsageHistory_Insert(
                        _server, _instance, _database, _schema + "." + _tableSS
                        , dr["indexname"].ToString()
                        , dr["user_updates"].ToString()
                        , dr["system_updates"].ToString()
                        , dr["user_seeks"].ToString()
                        , dr["user_scans"].ToString()
                        , dr["user_lookups"].ToString()
                        , dr["totread"].ToString()
                    );
                }
                monK_Sql2.FermeConnection();
                
                // The returned deltas refer to the previous snapshot. The next load compares
                // against the one just written.
                return dt2;
            }
            catch (Exception ex)
            {
                // Rethrown to AsyncChargerUsage, which shows it on the UI thread.
                throw ex;
            }
        }

        #endregion

        #region UTILITAIRE

        /// <summary>
        /// Selects and scrolls to the usage row whose index name matches the selected info row. If
        /// several rows match, the last one stays selected.
        /// </summary>
        private void dataGridInfo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid dataGrid = sender as DataGrid;
            // -1 when nothing is selected, e.g. right after UnselectAll in the mouse handlers.
            if (dataGrid.SelectedIndex == -1)
            {
                return;
            }
            // Only DataRowView items are paired. Any other item type is ignored.
            if (dataGrid.SelectedCells[0].Item.GetType().FullName == "System.Data.DataRowView")
            {
                System.Data.DataRowView drvSelected = (System.Data.DataRowView)dataGrid.SelectedCells[0].Item;
                foreach (var item in dataGridUsage.Items)
                {
                    if (item.GetType().FullName == "System.Data.DataRowView")
                    {
                        System.Data.DataRowView drv = (System.Data.DataRowView)item;
                        // Column 0 is indexname in both tables, so rows are paired by index name.
                        if (drv[0].ToString() == drvSelected[0].ToString())
                        {
                            dataGridUsage.SelectedItem = drv;
                            dataGridUsage.ScrollIntoView(drv);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of dataGridInfo_SelectionChanged that drives the info grid from the usage grid.
        /// </summary>
        private void dataGridUsage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid dataGrid = sender as DataGrid;
            if (dataGrid.SelectedIndex == -1)
            {
                return;
            }
            if (dataGrid.SelectedCells[0].Item.GetType().FullName == "System.Data.DataRowView")
            {
                System.Data.DataRowView drvSelected = (System.Data.DataRowView)dataGrid.SelectedCells[0].Item;
                foreach (var item in dataGridInfo.Items)
                {
                    if (item.GetType().FullName == "System.Data.DataRowView")
                    {
                        System.Data.DataRowView drv = (System.Data.DataRowView)item;
                        // Column 0 is indexname in both tables.
                        if (drv[0].ToString() == drvSelected[0].ToString())
                        {
                            dataGridInfo.SelectedItem = drv;
                            dataGridInfo.ScrollIntoView(drv);
                        }
                    }
                }
            }
        }

        private void dataGridInfo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking either grid clears the linked selection in both.
            dataGridInfo.UnselectAll();
            dataGridUsage.UnselectAll();
        }

        /// <summary>
        /// Same clearing as the info grid's handler. The resulting SelectionChanged events see
        /// index -1 and return at once.
        /// </summary>
        private void dataGridUsage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dataGridInfo.UnselectAll();
            dataGridUsage.UnselectAll();
        }

        #endregion
    }
}
