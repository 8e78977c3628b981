/*
 * Lists a database's user stored procedures and views, checks that the selected ones still
 * compile, and reports the result of each. Loading and compiling each run on a background thread
 * registered with KankuruHelper under the control's content id, and every UI change goes back
 * through the Dispatcher. Compiling turns each selected row into an exec or select statement and
 * runs it with SHOWPLAN_TEXT on, so SQL Server compiles it without running it. Each outcome
 * becomes a colored line in the result list, and objects that raised a SqlException are collected
 * into the error grid. Double-clicking an error row scripts that object into a new SQL editor
 * document.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Text;
using System.Threading;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.SqlServer.Management.Smo;
using KankuruLL;
using oLib = Xceed.Wpf.AvalonDock.Layout;

namespace NorriNix.controles
{
    /// <summary>
    /// DbCompilator.xaml 的交互逻辑
    /// </summary>
    public partial class DbCompilator : UserControl
    {
        /// <summary>
        /// Id of the hosting document; every worker thread started here is registered with
        /// KankuruHelper under it.
        /// </summary>
        string _contentId = string.Empty;
        /// <summary>
        /// Read from MyContext once in the constructor; every later connection, including those
        /// built on worker threads, uses these values rather than asking MyContext again.
        /// </summary>
        string _server;
        string _instance;
        string _database;

        /// <summary>
        /// Copies of the checkbox states, taken on the UI thread in ChargerTout so that _getInfo
        /// can read them from its worker thread without touching the controls.
        /// </summary>
        bool _doSP;
        bool _doView;
        /// <summary>
        /// This is the number of rows the last load listed.
        /// </summary>
        int _nbAMigrer;

        public DbCompilator(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;

            _server = MyContext.GetServer();
            _instance = MyContext.GetInstance();
            _database = MyContext.GetDatabase();

            // Double-clicking a row of the error grid opens that object's script in a new editor.
            dataGridErreur.MouseDoubleClick += new MouseButtonEventHandler(dataGridErreur_MouseDoubleClick);
        }

        #region "Charger Info"

        /// <summary>
        /// Builds the connection on the calling thread and passes it to the worker as the thread
        /// start argument. Runs on every checkbox click and again after each compilation run.
        /// </summary>
        public void ChargerTout()
        {
            K_Serveur oKServer = new K_Serveur(_server);
            KankuruLL.K_Instance oKInstance = new KankuruLL.K_Instance(_instance, oKServer.Id);
            KankuruLL.SMOConnection oSMOConn = new KankuruLL.SMOConnection(oKInstance, -1 ,-1);

            // Must be read here rather than in _getInfo, because WPF controls may only be read on
            // the thread that owns them.
            _doSP = checkSP.IsChecked.Value;
            _doView = checkView.IsChecked.Value;

            Thread t = new Thread(AsyncGetInfo);
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start(oSMOConn);
        }

        /// <summary>
        /// Worker thread body: shows the busy indicator, loads the list, then swaps it into
        /// dataGrid1. On failure the grid keeps its previous list and the exception is shown in a
        /// dialog.
        /// </summary>
        private void AsyncGetInfo(object param)
        {
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            try
            {
                KankuruLL.SMOConnection oSMOConn = (KankuruLL.SMOConnection)param;
                DataTable dt = _getInfo(ref oSMOConn);

                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    // Assigning a new view replaces the whole list, which also drops the current
                    // selection.
                    dataGrid1.ItemsSource = dt.DefaultView;
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    ExceptionBox eB = new ExceptionBox(ex, false);
                    eB.ShowDialog();
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
            }
        }

        private DataTable _getInfo(ref KankuruLL.SMOConnection maConn)
        {
            DataTable oDT = new DataTable();
            oDT.Columns.Add("type");
            oDT.Columns.Add("objectname");
            oDT.Columns.Add("schemaname");

            // A separate SMO Server object is made from the connection; the database is looked up
            // by the name captured in the constructor.
            Server oServer = new Server(maConn.MaConnection);
            Database oDatabase = oServer.Databases[_database];

            // SMO loads these properties together with each collection, so reading IsSystemObject
            // below does not cost one extra query per object.
            oServer.SetDefaultInitFields(typeof(StoredProcedure), "IsSystemObject", "Name", "Schema");
            oServer.SetDefaultInitFields(typeof(View), "IsSystemObject", "Name", "Schema");
            oServer.SetDefaultInitFields(typeof(UserDefinedFunction), "IsSystemObject", "Name", "Schema");
            oServer.SetDefaultInitFields(typeof(Table), "IsSystemObject", "Name", "Schema");
            oServer.SetDefaultInitFields(typeof(Microsoft.SqlServer.Management.Smo.Trigger), "IsSystemObject", "Name");

            if (_doSP){
                foreach (StoredProcedure sp in oDatabase.StoredProcedures)
                {
                    // Objects SQL Server marks as system objects are left out, so only user
                    // objects can be picked for compiling.
                    if (!sp.IsSystemObject){
                        oDT.Rows.Add("Stored Procedure", sp.Name, sp.Schema);
                    }
                }
            }

            if (_doView)
            {
                foreach (View view in oDatabase.Views)
                {
                    if (!view.IsSystemObject){
                        oDT.Rows.Add("View", view.Name, view.Schema);
                    }
                }
            }

            // Each listed row is one object; with both boxes unticked this is 0 and the grid is
            // empty.
            _nbAMigrer = oDT.Rows.Count;

            return oDT;

        }

        #endregion


        #region "Migration"


        /// <summary>
        /// The selected rows are copied on the UI thread before the worker starts, because the
        /// worker cannot read dataGrid1. An empty selection yields an empty table and a run that
        /// only writes the start and finish lines.
        /// </summary>
        private void buCompilation_Click(object sender, RoutedEventArgs e)
        {
            DataTable dt = ListeObjetACompiler();

            Thread t = new Thread(AsyncCompilation);
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start(dt);
        }

        private void AsyncCompilation(object param)
        {
            // The button stays disabled until the final dispatch below, so a second run cannot
            // start while this one is going.
            listViewResult.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                buCompilation.IsEnabled = false;
                busyAnimationMigration.Visibility = Visibility.Visible;
                listViewResult.Items.Clear();
            }));

            AfficherResult("", DateTime.Now.ToString(), "Compilation started", "#11FFFFFF");
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                ProgBar.Visibility = Visibility.Visible;
                ProgBar.Value = 0;
                // Maximum equals the number of selected objects, so the bar is full when compteur
                // reaches the last row.
                ProgBar.Maximum = ((DataTable)param).Rows.Count;
            }));

            DataTable ds = (DataTable)param;
            int compteur = 0;
            int errorCount = 0;
            int warningCount = 0;

            // A fresh connection is built on this worker thread from the stored server, instance
            // and database names.
            K_Serveur oKServer = new K_Serveur(_server);
            KankuruLL.K_Instance oKInstance = new KankuruLL.K_Instance(_instance, oKServer.Id);
            KankuruLL.SMOConnection oSMOConn = new KankuruLL.SMOConnection(oKInstance, -1, -1);
            Server oServer = new Server(oSMOConn.MaConnection);
            // Receives only objects whose check raised a SqlException. Its column order differs
            // from ds, but it is read back by column name when a row is double-clicked.
            DataTable _ErrorList = new DataTable();
            _ErrorList.Columns.Add("type");
            _ErrorList.Columns.Add("schemaname");
            _ErrorList.Columns.Add("objectname");

            foreach (DataRow row in ds.Rows)
            {
                Database oDatabase = oServer.Databases[_database];
                string color = "#CC92FF82";
                string message = string.Empty;
                string _type = row["type"].ToString();
                string objectname = row["objectname"].ToString();
                string schemaname = row["schemaname"].ToString();
                string Script = "";
                bool isOpenQuery = false;
                // A new K_Sql per object, so a connection left over from one object is not reused
                // by the next.
                KankuruLL.K_Sql oK_Sql = new K_Sql();

                try
                {
                    switch (_type)
                    {
                        case "Stored Procedure":
                            StoredProcedure sp = oDatabase.StoredProcedures[objectname, schemaname];
                            // Names are bracket-quoted and any closing bracket is doubled: schema
                            // dbo, name a]b gives exec [dbo].[a]]b].
                            Script += "exec [" + sp.Schema.Replace("]", "]]") + "].[" + sp.Name.Replace("]", "]]") + "]";
                            // The body is upper-cased so openquery in any letter case matches;
                            // such objects are reported as warnings and never sent to the server.
                            if (sp.TextBody.ToUpper().Contains("OPENQUERY")){
                                isOpenQuery = true;
                            }
                            break;
                        case "View":
                            View view = oDatabase.Views[objectname, schemaname];
                            Script += "select * from [" + view.Schema.Replace("]", "]]") + "].[" + view.Name.Replace("]", "]]") + "]";
                            if (view.TextBody.ToUpper().Contains("OPENQUERY")) {
                                isOpenQuery = true;
                            }
                            break;
                        // For functions and triggers only the object lookup runs; Script stays
                        // empty.
                        case "Function":
                            UserDefinedFunction fn = oDatabase.UserDefinedFunctions[objectname, schemaname];
                            break;
                        case "Trigger":
                            Microsoft.SqlServer.Management.Smo.Trigger trigger = oDatabase.Tables[schemaname].Triggers[objectname];
                            break;
                    }

                    if (!isOpenQuery)
                    {

                        oK_Sql.OuvreConnection(oKInstance,oDatabase.Name);
                        // With SHOWPLAN_TEXT on, SQL Server compiles the statement and returns its
                        // plan instead of running it, so the procedure body is not executed and
                        // the view returns no rows. Missing objects or columns still raise a
                        // SqlException, which is what marks a failure. OFF is sent before closing
                        // so the session is returned in its normal state.
                        oK_Sql.k_SqlLibre("SET SHOWPLAN_TEXT ON;");
                        oK_Sql.k_SqlLibre(Script);
                        oK_Sql.k_SqlLibre("SET SHOWPLAN_TEXT OFF;");
                        oK_Sql.FermeConnection();

                        message = schemaname + "." + objectname + " : Compilation succeeded";
                        color = "#CC92FF82";
                    }
                    else
                    {
                        color = "#FFA3E6";
                        message = "WARNING (OPENQUERY Use) ON " + schemaname + "." + objectname;
                        warningCount++;
                    }
                }
                catch (Microsoft.Data.SqlClient.SqlException sqlex)
                {
                    // A failing statement leaves the connection open: closed here too, or the pool
                    // runs dry on a database with many failing objects.
                    if (oK_Sql.MaConn != null)
                        oK_Sql.FermeConnection();
                    // The message gathers the SqlException text plus up to two levels of inner
                    // exception, each on its own tab-indented line.
                    message = schemaname + "." + objectname + " : " + sqlex.Message;
                    if (sqlex.InnerException != null)
                    {
                        message += Environment.NewLine + "\t" + sqlex.InnerException.Message;
                        if (sqlex.InnerException.InnerException != null) {
                            message += Environment.NewLine + "\t" + sqlex.InnerException.InnerException.Message;
                        }
                    }

                    // A procedure whose SQL error text contains '#', for example Invalid object
                    // name '#t', counts as a temp table warning instead of an error; views never
                    // take this branch.
                    if (_type == "Stored Procedure" && message.Contains("#")){
                        color = "#FFA3E6";
                        message = "WARNING (Temp Table Use) ON " + message;
                        warningCount++;
                    }else{
                        color = "#FF9D8C";
                        message = "ERROR ON " + message;
                        errorCount++;
                    }

                    // Warnings from this branch land in the error list too, so they can also be
                    // opened by double-click.
                    _ErrorList.Rows.Add(new object[] { _type, row["schemaname"].ToString(), row["objectname"].ToString() });

                }
                catch (Exception ex)
                {
                    // Other failures are counted as errors but not added to _ErrorList, so they
                    // cannot be opened from the error grid.
                    color = "#FF9D8C";
                    message = "ERROR ON " + schemaname + "." + objectname + " : " + ex.Message;
                    errorCount++;
                }

                compteur++;
                AfficherResult(_type, DateTime.Now.ToString(), message, color);
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    ProgBar.Value = compteur;
                }));

            }


            // The summary is colored as an error whenever anything was flagged, even if only
            // warnings occurred.
            if (errorCount != 0 || warningCount != 0)
            {
                AfficherResult("", DateTime.Now.ToString(), "Compilation finished with " + errorCount.ToString() + " error(s) and " + warningCount.ToString() + " warning(s)", "#FF9D8C");
            }
            else
            {
                AfficherResult("", DateTime.Now.ToString(), "Compilation finished", "#CC92FF82");
            }

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                // Reloads the object list with the current checkbox states and shows the objects
                // that raised SQL errors.
                ChargerTout();
                dataGridErreur.ItemsSource = _ErrorList.DefaultView;
                buCompilation.IsEnabled = true;
                ProgBar.Visibility = Visibility.Hidden;
                busyAnimationMigration.Visibility = Visibility.Hidden;
            }));
        }


        /// <summary>
        /// Posts one result line to the UI thread. Each line is inserted at index 0, so the newest
        /// is always on top, and the color string is parsed by BrushConverter, which accepts the 6-
        /// and 8-digit hex forms used here.
        /// </summary>
        private void AfficherResult(string _type,string heure, string message, string couleur)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                ListViewItem oListViewItem = new ListViewItem();
                Label oLabel = new Label();
                // Time and message are joined by a tab and an underscore; the copy buttons recover
                // this text from the Label.
                oLabel.Content = heure + "\t_" + message;
                oListViewItem.Content = oLabel;
                oListViewItem.Background = (SolidColorBrush)(new BrushConverter().ConvertFromString(couleur));
                listViewResult.Items.Insert(0, oListViewItem);
            }));
        }

        #endregion

        /// <summary>
        /// Copies type, objectname and schemaname from each selected row; ItemArray indices 0, 1
        /// and 2 follow the column order created in _getInfo.
        /// </summary>
        private DataTable ListeObjetACompiler()
        {
            DataTable oDT = new DataTable();
            oDT.Columns.Add("type");
            oDT.Columns.Add("objectname");
            oDT.Columns.Add("schemaname");

            if (dataGrid1.SelectedItems.Count > 0){
                for (int i = 0; i < dataGrid1.SelectedItems.Count; i++)
                {
                    // Only DataRowView items are copied; any other selected item, such as the
                    // grid's new-row placeholder, is skipped.
                    if (dataGrid1.SelectedItems[i].ToString() == "System.Data.DataRowView")
                    {
                        System.Data.DataRowView rows = (System.Data.DataRowView)dataGrid1.SelectedItems[i];
                        string type = System.Convert.ToString(rows.Row.ItemArray[0]);
                        string objectname = System.Convert.ToString(rows.Row.ItemArray[1]);
                        string schemaname = System.Convert.ToString(rows.Row.ItemArray[2]);
                        oDT.Rows.Add(type, objectname, schemaname);
                    }
                }
            }
            return oDT;
        }

        //CHECK BOX
        private void checkSP_Click(object sender, RoutedEventArgs e)
        {
            // Every checkbox click reloads the whole list from the server.
            ChargerTout();
        }
        private void checkView_Click(object sender, RoutedEventArgs e)
        {
            ChargerTout();
        }
        private void checkFn_Click(object sender, RoutedEventArgs e)
        {
            // ChargerTout reads only checkSP and checkView, so this and the trigger box reload the
            // same list.
            ChargerTout();
        }
        private void checkTrigger_Click(object sender, RoutedEventArgs e)
        {
            ChargerTout();
        }

        //BUTTON COPY
        private void buCopyClipBoard_Click(object sender, RoutedEventArgs e)
        {
            // Copies every result line, in list order (newest first), to the clipboard as plain
            // text.
            StringBuilder sb = new StringBuilder();
            foreach (var item in listViewResult.Items)
            {
                var lvi = item as ListViewItem;
                if (lvi != null)
                {
                    // A Label's ToString gives its type name, a colon and a space, then the
                    // content; that prefix is stripped to keep only the text.
                    string st = lvi.Content.ToString().Replace("System.Windows.Controls.Label: ","") + Environment.NewLine;
                    sb.Append(st);
                }
            }
            Clipboard.SetData(DataFormats.Text, sb.ToString());
        }

        private void buCopyErrorClipBoard_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in listViewResult.Items)
            {
                var lvi = item as ListViewItem;
                if (lvi != null)
                {
                    string st = lvi.Content.ToString().Replace("System.Windows.Controls.Label: ", "") + Environment.NewLine;
                    // Keeps only lines written with the ERROR ON prefix; the summary line, such as
                    // finished with 2 error(s), lacks that prefix and is left out.
                    if (st.Contains("ERROR ON"))
                    {
                        sb.Append(st);
                    }
                }
            }
            Clipboard.SetData(DataFormats.Text, sb.ToString());
        }

        private void buCopyErrorWarnClipBoard_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in listViewResult.Items)
            {
                var lvi = item as ListViewItem;
                if (lvi != null)
                {
                    string st = lvi.Content.ToString().Replace("System.Windows.Controls.Label: ", "") + Environment.NewLine;
                    // Also keeps WARNING lines, which cover both the OPENQUERY and temp table
                    // cases.
                    if (st.Contains("ERROR ON") || st.Contains("WARNING"))
                    {
                        sb.Append(st);
                    }
                }
            }
            Clipboard.SetData(DataFormats.Text, sb.ToString());
        }

        /// <summary>
        /// Builds its own SMO connection on the UI thread, scripts the selected object with SMO and
        /// ToolBox.ConstructeurScript, and shows the text in a new SqlEditor2 document.
        /// </summary>
        private void dataGridErreur_MouseDoubleClick(object sender, MouseButtonEventArgs e){
            DataRowView rowView = ((DataGrid)sender).SelectedItem as DataRowView;
            if (rowView != null){

                K_Serveur oKServer = new K_Serveur(_server);
                KankuruLL.K_Instance oKInstance = new KankuruLL.K_Instance(_instance, oKServer.Id);
                KankuruLL.SMOConnection oSMOConn = new KankuruLL.SMOConnection(oKInstance, -1, -1);
                Server oServer = new Server(oSMOConn.MaConnection);
                Database oDatabase = oServer.Databases[_database];

                string type = rowView.Row["type"].ToString();
                string objectname = rowView.Row["objectname"].ToString();
                string schemaname = rowView.Row["schemaname"].ToString();
                string Script = string.Empty;

                switch (type)
                {
                    // Only procedures and views are scripted; any other type leaves Script empty
                    // and the editor opens blank.
                    case "Stored Procedure":
                        Script = KankuruLL.ToolBox.ConstructeurScript(oDatabase.StoredProcedures[objectname, schemaname].Script());
                        break;
                    case "View":
                        Script = KankuruLL.ToolBox.ConstructeurScript(oDatabase.Views[objectname, schemaname].Script());
                        break;
                }

                // If the main window gives no document pane, the double-click does nothing.
                oLib.LayoutDocumentPane oDocumentPane = MyContext.GetDocumentPane();
                if (oDocumentPane != null)
                {
                    oLib.LayoutDocument oLayoutDocument = new oLib.LayoutDocument();
                    oLayoutDocument.Title = "SQL Editor - " + _server + "/" + _instance + "/" + _database;
                    oDocumentPane.Children.Add(oLayoutDocument);
                    oLayoutDocument.IsActive = true;
                    // A new GUID keeps the editor's document and its threads apart from this
                    // control's content id.
                    string _newContentId = Guid.NewGuid().ToString();
                    oLayoutDocument.ContentId = _newContentId;

                    SqlEditor2 oUcEditor = new SqlEditor2(Script, _newContentId);
                    oUcEditor.Contexte = _server + "/" + _instance + "/" + _database;
                    oLayoutDocument.Content = oUcEditor;
                }
            }
        }

    }
}
