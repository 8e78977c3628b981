/*
 * A SQL editor panel for one server, instance and database: the text is split into batches on GO,
 * the batches run one after another on a worker thread through SMO, and every result table is
 * shown in its own tab. ConnecterBase is the only place that assigns db, and
 * ComboDB_SelectionChanged calls it, so a database must be selected before batches can run.
 * ConnecterBase also starts a second thread that loads the completion list behind the Ctrl+Space
 * popup. Worker threads never touch controls directly: messages, history, step and timer labels
 * all go through Dispatcher.BeginInvoke. The popup code relies on _caretOffsetCurrent and
 * _lastWordCurrent, shared between its key, text-input and selection handlers.
 */
using System;
using System.Linq;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using KankuruLL;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Reflection;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Media.Effects;
using System.ComponentModel;
using Xceed.Wpf.AvalonDock.Layout;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace NorriNix.controles
{
    public partial class SqlEditor2 : UserControl
    {
        #region Variables
        private String _server;
        private String _instance;
        /// <summary>
        /// The target database name. Constructors turn String.Empty into "master", but a null value
        /// is kept as it is. ComboDB_SelectionChanged overwrites it with the Tag of the chosen
        /// item.
        /// </summary>
        private String _database;
        /// <summary>
        /// The worker thread of the current execution. Both ExecuterRequete overloads return at
        /// once while it is alive, so an editor runs at most one query at a time. ArreterExecution
        /// aborts it.
        /// </summary>
        private Thread t1;
        /// <summary>
        /// maConn, myServer and db are replaced together on each ConnecterBase call. The old
        /// connections are disconnected before the new ones are made.
        /// </summary>
        private ServerConnection maConn;
        private Server myServer;
        private Database db;
        /// <summary>
        /// The Messages and History panel contents. OuvrirSqlEditorMessages and
        /// OuvrirSqlEditorQueryHistory may adopt them from docked panes found by title, so several
        /// editors can end up writing into the same panel object.
        /// </summary>
        private SqlEditorMessages _monSqlMessage;
        private SqlEditorHistory _monQueryHistory;
        /// <summary>
        /// A new timer is built for each run. It ticks once per second to refresh LblChrono while
        /// t1 is alive.
        /// </summary>
        private DispatcherTimer dispatcherChronoRT;
        /// <summary>
        /// GetDS writes both counters on the worker thread, and MiseAJourStep reads them later on
        /// the UI thread. The label therefore shows the values current when the delegate runs, not
        /// when it was queued.
        /// </summary>
        private Int32 _stepCurrent;
        private Int32 _stepTot;
        #endregion

        #region Constructeurs
        /// <summary>
        /// Takes server, instance and database from MyContext and loads the given text without
        /// running it.
        /// </summary>
        public SqlEditor2(String requete, String pContentId)
        {
            _contentId = pContentId;
            InitializeComponent();
            _server = MyContext.GetServer();
            _instance = MyContext.GetInstance();
            _database = MyContext.GetDatabase();

            // Only String.Empty falls back to "master". A null returned by MyContext is kept.
            if (_database == String.Empty)
                _database = "master";

            this.TxtEditSql.Text = requete;

            Highlighter();
            ChargerListeDB();
        }
        /// <summary>
        /// Opens on "master" with an empty editor.
        /// </summary>
        public SqlEditor2(String serveur, String instance, String pContentId)
        {
            _contentId = pContentId;
            InitializeComponent();
            _server = serveur;
            _instance = instance;
            _database = "master";

            Highlighter();
            ChargerListeDB();
        }
        public SqlEditor2(String serveur, String instance, string database, String pContentId)
        {
            _contentId = pContentId;
            InitializeComponent();
            _server = serveur;
            _instance = instance;
            _database = database;
            if (_database == String.Empty)
                _database = "master";

            Highlighter();
            ChargerListeDB();
        }
        /// <summary>
        /// Same setup as the other constructors. When isToExecute is true, pRequete runs as soon as
        /// the database list has been loaded.
        /// </summary>
        public SqlEditor2(String serveur, String instance, string database, string pRequete, Boolean isToExecute, String pContentId)
        {
            _contentId = pContentId;
            InitializeComponent();
            _server = serveur;
            _instance = instance;
            _database = database;
            if (_database == String.Empty)
                _database = "master";

            this.TxtEditSql.Text = pRequete;

            Highlighter();
            ChargerListeDB();

            // The whole pRequete text runs here, not the editor selection, because the string
            // overload bypasses requeteAExecuter.
            if (isToExecute)
                this.ExecuterRequete(pRequete);
        }
        #endregion

        #region ContextTitle

        /// <summary>
        /// Passed with every thread registration and unregistration, so KankuruHelper can relate
        /// threads to this document. BuNewWindow_Click gives each new editor a fresh GUID for it.
        /// </summary>
        private String _contentId = String.Empty;
        /// <summary>
        /// Write-only property. BuNewWindow_Click sets it to "server/instance".
        /// </summary>
        public String Contexte
        {
            set { this.LblContexte.Content = value; }
        }

        #endregion

        #region Chargement
        /// <summary>
        /// Chargement de la liste des bases
        /// </summary>
        private void ChargerListeDB()
        {
            // The instance is resolved through the server's Id, the same pattern ConnecterBase and
            // LoadIntellisense use.
            K_Serveur monServeur = new K_Serveur(_server);

            K_Instance monInstance = new K_Instance(_instance, monServeur.Id);
            Exception error;
            List<K_DataBase> _List = monInstance.GetListeDatabase(out error);

            // On error a dialog is shown and the combo stays empty, so no selection change happens
            // and ConnecterBase is never reached from here.
            if (error != null)
            {
                ExceptionBox box = new ExceptionBox(error, false);
                box.ShowDialog();
                return;
            }
            else
            {
                foreach (K_DataBase item in _List)
                {
                    ComboBoxItem cbi = new ComboBoxItem();
                    cbi.Tag = item.Nom;
                    cbi.Content = item.Nom;
                    // The item named like _database is preselected. Tag and Content both hold the
                    // name, and ComboDB_SelectionChanged reads Tag back.
                    if (item.Nom == _database)
                        cbi.IsSelected = true;
                    this.ComboDB.Items.Add(cbi);
                }
            }
        }
        /// <summary>
        /// Opens a new connection to _database, wraps it in SMO objects, hooks info messages, shows
        /// the SPID and starts the completion load.
        /// </summary>
        private void ConnecterBase()
        {
            // Earlier connections are closed first, so switching databases does not leave the
            // previous session open.
            if (myServer != null
                && myServer.ConnectionContext != null
                && myServer.ConnectionContext.IsOpen == true)
                myServer.ConnectionContext.Disconnect();

            if (maConn != null
                && maConn.IsOpen == true)
                maConn.Disconnect();

            K_Serveur k_Serveur = new K_Serveur(_server);
            K_Instance k_Instance = new K_Instance(_instance, k_Serveur.Id);

            K_Sql k_Sql = new K_Sql();
            k_Sql.OuvreConnection(k_Instance, _database);

            // The K_Sql connection is wrapped in an SMO ServerConnection. All batches then run
            // through db, which is taken from this Server.
            this.maConn = new ServerConnection(k_Sql.MaConn);
            this.myServer = new Server(maConn);
            // db is null when SMO lists no database of that name. The dialog does not stop the
            // method, so the message handler and the completion load are still set up.
            db = myServer.Databases[_database];
            if (db == null)
            {
                ExceptionBox error = new ExceptionBox(new Exception("This Database is not available"), true);
                error.ShowDialog();
            }
            // Attached to the new maConn on each call. Server info messages, such as PRINT output,
            // are then forwarded to the Messages panel.
            maConn.InfoMessage += new Microsoft.Data.SqlClient.SqlInfoMessageEventHandler(this.MaConnection_InfoMessage);
            if (this.myServer != null && this.myServer.ConnectionContext != null)
                LblSession.Content = "SPID " + this.myServer.ConnectionContext.ProcessID.ToString();

            // The completion list is loaded on its own thread with its own connection, so the UI
            // thread does not wait on the metadata query.
            Thread threadIntelli = new Thread(LoadIntellisense);
            KankuruHelper.RegisterThread(threadIntelli, _contentId);
            threadIntelli.Start();
        }

        #endregion

        #region Colorisation
        /// <summary>
        /// Reads the embedded NorriNix.SQL.xshd definition, registers it under the name "SQL" and
        /// applies it to the editor. A missing resource throws InvalidOperationException, and that
        /// exception leaves the constructor.
        /// </summary>
        private void Highlighter()
        {
            IHighlightingDefinition jScriptHighlighting;
            using (Stream s = typeof(MainWindow).Assembly.GetManifestResourceStream("NorriNix.SQL.xshd"))
            {
                if (s == null)
                    throw new InvalidOperationException("Could not find embedded resource");
                using (XmlReader reader = new XmlTextReader(s))
                {
                    jScriptHighlighting = ICSharpCode.AvalonEdit.Highlighting.Xshd.
                        HighlightingLoader.Load(reader, HighlightingManager.Instance);
                }
            }
            // and register it in the HighlightingManager
            ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance.RegisterHighlighting(
                "SQL", new string[] { ".cool" }, jScriptHighlighting);
            TxtEditSql.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
        }
        #endregion

        #region ToolbarEvents

        private void BuExec_Click(object sender, RoutedEventArgs e)
        {
            ExecuterRequete();
        }

        /// <summary>
        /// Runs the selection, or the whole text when nothing is selected. Panels, timers and the
        /// worker are set up in that order.
        /// </summary>
        private void ExecuterRequete()
        {
            if (t1 != null && t1.IsAlive)
                return;
            String _sql = requeteAExecuter();

            // The panels are opened here on the UI thread before the worker starts, so
            // _monSqlMessage and _monQueryHistory already exist when GetDS posts its first
            // messages.
            this.OuvrirSqlEditorMessages();
            this.OuvrirSqlEditorQueryHistory();

            // chronoRT measures the whole run as seen by the user and feeds the live label.
            // chrono, reset inside GetDS, measures only batch execution and is shown at the end.
            chronoRT.Restart();
            dispatcherChronoRT = new DispatcherTimer();
            dispatcherChronoRT.Tick += dispatcherChronoRT_Tick;
            dispatcherChronoRT.Interval = new TimeSpan(0, 0, 1);
            dispatcherChronoRT.Start();

            // The SQL text goes in as the thread's start parameter, and AsyncExecuterRequete casts
            // it back to String.
            t1 = new Thread(AsyncExecuterRequete);
            KankuruHelper.RegisterThread(t1, _contentId);
            t1.Start(_sql);
        }

        Stopwatch chronoRT = new Stopwatch();

        /// <summary>
        /// While the worker lives, the label shows chronoRT. InvalidateRequerySuggested asks WPF to
        /// re-query the CanExecute state of commands each second.
        /// </summary>
        void dispatcherChronoRT_Tick(object sender, EventArgs e)
        {
            if (t1.IsAlive)
                MiseAJourChrono(false);


            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Same sequence as the parameterless overload, but the text comes from the caller instead
        /// of the editor selection.
        /// </summary>
        private void ExecuterRequete(string reqSql)
        {
            if (t1 != null && t1.IsAlive)
                return;
            String _sql = reqSql;


            this.OuvrirSqlEditorMessages();
            this.OuvrirSqlEditorQueryHistory();

            chronoRT.Restart();
            dispatcherChronoRT = new DispatcherTimer();
            dispatcherChronoRT.Tick += dispatcherChronoRT_Tick;
            dispatcherChronoRT.Interval = new TimeSpan(0, 0, 1);
            dispatcherChronoRT.Start();

            t1 = new Thread(AsyncExecuterRequete);
            KankuruHelper.RegisterThread(t1, _contentId);
            t1.Start(_sql);
        }

        private void BuStop_Click(object sender, RoutedEventArgs e)
        {
            ArreterExecution();
        }

        /// <summary>
        /// Aborts the worker, stops both stopwatches and the timer, and cancels the running command
        /// on the SMO connection. busyAnimation is hidden here because the worker's closing
        /// dispatch is not reached after an abort.
        /// </summary>
        private void ArreterExecution()
        {
            if (t1 != null && t1.IsAlive)
            {
                t1.Abort();
                KankuruHelper.UnregisterThread(t1, _contentId);
                if (this.busyAnimation.Visibility == Visibility.Visible)
                    this.busyAnimation.Visibility = Visibility.Hidden;
            }

            if (dispatcherChronoRT != null)
                dispatcherChronoRT.Stop();
            chronoRT.Stop();
            chrono.Stop();
            // Skipped until ConnecterBase has run, since myServer is set only there.
            if (this.myServer != null)
                this.myServer.ConnectionContext.Cancel();
        }

        /// <summary>
        /// Runs on t1. Its three BeginInvoke calls share one priority and are queued in order: show
        /// busy, display results and stop the timer, then hide busy and refocus the editor.
        /// </summary>
        private void AsyncExecuterRequete(object _param)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));


            String requete = (String)_param;
            // The blocking work happens here on the worker. Only display work is sent to the UI
            // thread.
            DataSet ds = GetDS(requete);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                // Runs even when GetDS caught an error, so the tables collected before the failing
                // batch are still shown. The final label uses chrono, the execution-only time.
                AfficherDataSet(ds);
                dispatcherChronoRT.Stop();
                MiseAJourChrono(true);
            }));

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                busyAnimation.Visibility = Visibility.Hidden;
                this.TxtEditSql.Focus();
            }));
        }

        /// <summary>
        /// Clears the previous result tabs and adds one tab per table, with only the first one
        /// selected. An empty DataSet leaves the tab control empty.
        /// </summary>
        public void AfficherDataSet(DataSet ds)
        {
            this.tabControlResult.Items.Clear();
            bool isSelected= true;
            foreach (DataTable dt in ds.Tables)
            {
                
                KankuruDataGrid kdg = new KankuruDataGrid();
                kdg.dt = dt;
                TabItem ti = new TabItem();
                ti.Content = kdg;
                if (isSelected == true)
                {
                    ti.IsSelected = true;
                    isSelected = false;
                }
                // The header is the name GetDS assigned, such as "ResultSet 3".
                ti.Header = dt.TableName;
                this.tabControlResult.Items.Add(ti);
            }
        }

        #endregion

        #region Evenements
        private void dataGridReponse_LoadingRowResult(object sender, DataGridRowEventArgs e)
        {
            // Row headers are 1-based: the row at index 0 shows "1".
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
        }

        /// <summary>
        /// Replaced by a new Stopwatch at the start of each GetDS. The worker starts it, and
        /// MiseAJourChrono reads it on the UI thread.
        /// </summary>
        private Stopwatch chrono = new Stopwatch();

        /// <summary>
        /// Runs every GO batch in turn and merges all of their tables into one DataSet. Three blank
        /// lines and the start time go to the Messages panel first, to set runs apart.
        /// </summary>
        private DataSet GetDS(String requete)
        {
            AfficherMessage("", "#11C9E4FF");
            AfficherMessage("", "#11C9E4FF");
            AfficherMessage("", "#11C9E4FF");
            AfficherMessage("Start Time : " + System.DateTime.Now.ToString(), "#11C9E4FF");
            DataSet retour = new DataSet();
            try
            {
                chrono = new Stopwatch();
                chrono.Start();
                retour.Tables.Clear();

                // Batches come from CollectionRequete in text order, and each is one
                // ExecuteWithResults call.
                StringCollection tabCommandes = CollectionRequete(requete);
                int cpt = 0;

                _stepTot = tabCommandes.Count;
                _stepCurrent = 0;

                foreach (String commande in tabCommandes)
                {
                    _stepCurrent++;
                    MiseAJourStep(false);
                    // An exception here skips the remaining batches. Tables from earlier batches
                    // stay in retour and are returned.
                    DataSet ds = db.ExecuteWithResults(commande);
                    foreach (DataTable dt in ds.Tables)
                    {
                        cpt++;
                        // The table is copied because a DataTable can belong to only one DataSet,
                        // so the original in ds cannot be added to retour. Names count across
                        // batches: a first batch with two tables and a second with one give
                        // "ResultSet 1", "ResultSet 2" and "ResultSet 3".
                        DataTable newDt = dt.Copy();
                        newDt.TableName = "ResultSet " + cpt.ToString();
                        retour.Tables.Add(newDt);
                    }
                }
                chrono.Stop();
                MiseAJourStep(true);
                AfficherMessage("End Time : " + System.DateTime.Now.ToString(), "#11C9E4FF");
                // On success the query goes to history in "#00FFFFFF". Failures use "#FF9D8C" in
                // the catch block.
                SauvegarderQueryHistory(requete,"#00FFFFFF");
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // The closure keeps e and requete, so the error text is built on the UI thread
                // after this method has returned.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
                {
                    String message = "Unexpected Error";
                    Exception e2 = e;
                    // Walks the InnerException chain and keeps the innermost message. A wrapper
                    // with one inner exception reports the inner exception's text.
                    while (e2 != null)
                    {
                        if (e2.InnerException == null)
                            message = e2.Message;
                        e2 = e2.InnerException;
                    }
                    AfficherMessage("Error : " + message, "#FF9D8C");
                    AfficherMessage("End Time : " + System.DateTime.Now.ToString(), "#FF9D8C");

                    SauvegarderQueryHistory(requete, "#FF9D8C");
                }));
            }
            return retour;
        }

        /// <summary>
        /// isOver true shows chrono, the execution time. false shows chronoRT, the running wall
        /// time. 1.5 seconds shows as "00:00:01.500" with the tooltip "1500 Ms".
        /// </summary>
        private void MiseAJourChrono(bool isOver)
        {
            if (isOver == true)
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
                {
                    LblChrono.Content = "" + chrono.Elapsed.ToString("hh\\:mm\\:ss\\.fff");
                    LblChrono.ToolTip = "" + chrono.ElapsedMilliseconds.ToString() + " Ms";
                }));
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
                {
                    LblChrono.Content = "" + chronoRT.Elapsed.ToString("hh\\:mm\\:ss\\.fff");
                    LblChrono.ToolTip = "" + chronoRT.ElapsedMilliseconds.ToString() + " Ms";
                }));
        }
        /// <summary>
        /// Shows "Step 2/5" while the second of five batches runs, and clears the label when isOver
        /// is true.
        /// </summary>
        private void MiseAJourStep(bool isOver)
        {
            if (isOver == true)
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
                {
                    LblStep.Content = "";
                }));
            else
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
                {
                    LblStep.Content = "Step " + _stepCurrent.ToString() + "/" + _stepTot.ToString();
                }));
        }
        /// <summary>
        /// Safe to call from any thread, because all work is dispatched. The colour string is
        /// parsed by BrushConverter, and the Messages panel is opened first if it does not exist
        /// yet.
        /// </summary>
        private void AfficherMessage(String _message, String _couleur)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                if (_monSqlMessage == null)
                    OuvrirSqlEditorMessages();

                _monSqlMessage.AjouterMessage(_message, (SolidColorBrush)new BrushConverter().ConvertFromString(_couleur));
            }));
        }
        /// <summary>
        /// Adds two history lines: the query text in the given colour, then a white timestamp.
        /// </summary>
        private void SauvegarderQueryHistory(String _message, String _couleur)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                if (_monQueryHistory == null)
                    OuvrirSqlEditorQueryHistory();

                _monQueryHistory.AjouterMessage(_message, (SolidColorBrush)new BrushConverter().ConvertFromString(_couleur));
                _monQueryHistory.AjouterMessage(DateTime.Now.ToString(), Brushes.White);
            }));
        }
        /// <summary>
        /// Each SqlError carried by the event becomes one line in the Messages panel. Because
        /// AfficherMessage dispatches, this works from whatever thread raises the event.
        /// </summary>
        private void MaConnection_InfoMessage(object sender, Microsoft.Data.SqlClient.SqlInfoMessageEventArgs e)
        {
            foreach (Microsoft.Data.SqlClient.SqlError err in e.Errors)
            {
                string message = err.Message;
                if (message.StartsWith("\n"))
                    message = message.Substring(2, message.Length - 2);
                AfficherMessage(message, "#11C9E4FF");
            }
        }

        #endregion

        #region Code
        /// <summary>
        /// get the sql query to execute
        /// </summary>
        /// <returns></returns>
        private String requeteAExecuter()
        {
            // An empty selection means the whole editor text is returned.
            string requete = string.Empty;

            requete = this.TxtEditSql.SelectedText;

            if (requete == "")
                requete = this.TxtEditSql.Text;

            return requete;
        }
        /// <summary>
        /// decoupage de la requete en fonction du mot GO
        /// </summary>
        /// <returns></returns>
        private StringCollection CollectionRequete(String _sql)
        {
            // Scans one character at a time. A "g" or "G" starts a separator when it sits at the
            // start of the text or after a space, tab, CR, LF or ';', is followed by "o" or "O",
            // and that letter ends the text or is followed by one of the same characters. "SELECT
            // 1\nGO\nSELECT 2" yields "SELECT 1\n" and "\nSELECT 2": GO is dropped, and the line
            // break after it stays with the next batch.
            StringCollection retour = new StringCollection();
            StringBuilder concat = new StringBuilder();

            int lgSql = _sql.Length;
            for (int i = 0; i < lgSql; i++)
            {
                string car = _sql.Substring(i, 1);
                if (car.ToLower() == "g")
                {

                    //Test si suivi du mot "o"
                    char[] cargoAvX = null;
                    // When i is 0, the || short-circuits in the next test, so cargoAvX is never
                    // read as null.
                    if (i != 0)
                        cargoAvX = _sql.Substring((i - 1), 1).ToCharArray();
                    if (i == 0 || cargoAvX[0] == ' ' || cargoAvX[0] == '\t' || cargoAvX[0] == '\n' || cargoAvX[0] == '\r' || cargoAvX[0] == ';')
                    {
                        if (i + 1 < lgSql)
                        {
                            if (_sql.Substring((i + 1), 1).ToLower() == "o")
                            {
                                //test si derniere lettre ou suivi de separateur
                                char[] cargoap2 = null;
                                if (i + 2 < lgSql)
                                    cargoap2 = _sql.Substring(i + 2, 1).ToCharArray();
                                // (i + 2) == lgSql means GO is the last thing in the text, so
                                // cargoap2 is not read.
                                if ((i + 2) == lgSql || cargoap2[0] == ' ' || cargoap2[0] == '\t' || cargoap2[0] == '\n' || cargoap2[0] == '\r' || cargoap2[0] == ';')
                                {
                                    retour.Add(concat.ToString());
                                    concat.Clear();
                                    // Skips the "O". The for loop's own increment then moves past
                                    // it.
                                    i++;
                                }
                                //sinon que g concatener
                                else
                                    concat.Append(car);
                            }
                            //sinon que g concatener
                            else
                                concat.Append(car);
                        }
                        //sinon que g concatener
                        else
                            concat.Append(car);

                    }
                    else
                        concat.Append(car);
                }
                else
                    concat.Append(car);
            }
            // Only this final remainder is dropped when blank. Batches closed by a GO are added
            // even when empty.
            if (concat.ToString().Trim() != String.Empty)
                retour.Add(concat.ToString());
            return retour;
        }
        #endregion

        private void dataGridReponse_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
        }

        /// <summary>
        /// Replaces the whole text with the reformatted script. On a reformat error the text is
        /// left unchanged.
        /// </summary>
        private void BuReorg_Click(object sender, RoutedEventArgs e)
        {
            string script = TxtEditSql.Text;
            script = ReorganiserSQL(script);
            TxtEditSql.Text = script;
        }
        private string ReorganiserSQL(string _sql)
        {
            string error;
            // The formatter runs with default SqlScriptGeneratorOptions, and any error comes back
            // as a string, not an exception.
            string reformatScript = KankuruLL.KQuery.ReformatQuery(_sql, new SqlScriptGeneratorOptions(), out error);
            if (!string.IsNullOrEmpty(error))
            {
                ExceptionBox error1 = new ExceptionBox(new Exception(error), true);
                error1.ShowDialog();
                return _sql;
            }
            else
                return reformatScript;
        }

        private void BuComment_Click(object sender, RoutedEventArgs e)
        {
            if (this.TxtEditSql.SelectionLength == 0)
                this.TxtEditSql.Text = this.TxtEditSql.Text.Insert(this.TxtEditSql.SelectionStart, "--");
            else
            {
                int indDeb = this.TxtEditSql.SelectionStart;
                int indFin = indDeb + this.TxtEditSql.SelectionLength;

                this.TxtEditSql.Text = this.TxtEditSql.Text.Insert(indFin, "*/").Insert(indDeb, "/*");

            }
        }

        /// <summary>
        /// Opens another editor for the same server, instance and database in a new document of the
        /// main pane, with a fresh GUID as both ContentId and thread key.
        /// </summary>
        private void BuNewWindow_Click(object sender, RoutedEventArgs e)
        {
            LayoutDocumentPane _PaneDocument = MyContext.GetDocumentPane();
            if (_PaneDocument != null)
            {
                LayoutDocument _Document = new LayoutDocument();
                _Document.Title = "SQL Editor - " + _server + "/" + _instance + "/" + _database;
                _PaneDocument.Children.Add(_Document);
                _Document.IsActive = true;

                String id = Guid.NewGuid().ToString();
                _Document.ContentId = id;

                SqlEditor2 editeur = new SqlEditor2(_server, _instance, _database, id);
                editeur.Contexte = _server + "/" + _instance;
                _Document.Content = editeur;
            }
        }

        /// <summary>
        /// F5 runs the query. Ctrl+F opens search, Ctrl+G opens search-and-replace, Ctrl+S saves
        /// and Ctrl+O opens. Modifiers are compared with ==, so Ctrl+Shift+S and similar
        /// combinations do not match.
        /// </summary>
        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {

            if (e.Key.ToString() == "F5")
                ExecuterRequete();
            if (e.Key == Key.F || e.Key == Key.G)
            {
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    e.Handled = true;
                    this.AfficherRecherche(this.TxtEditSql.SelectedText, e.Key);
                }
            }
            if (e.Key == Key.S && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                this.Sauvegarder();
            }
            if (e.Key == Key.O && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                this.Ouvrir();
            }
        }
        /// <summary>
        /// Key.F opens search mode, and any other key (G here, H from the menu and buttons) opens
        /// replace mode. Each call adds a new "String Search" pane to the right pane.
        /// </summary>
        private void AfficherRecherche(string aRechercher, Key maClef)
        {
            RechercheSQL uneRechercheSQL;
            if (maClef == Key.F)
                uneRechercheSQL = new RechercheSQL(aRechercher, RechercheSQL.ModeRecherche.rechercher);
            else
                uneRechercheSQL = new RechercheSQL(aRechercher, RechercheSQL.ModeRecherche.remplacer);

            LayoutAnchorablePane PaneRight = MyContext.GetLayoutAnchorablePaneTree();
            LayoutAnchorable _Anchor = new LayoutAnchorable();
            _Anchor.Content = uneRechercheSQL;
            _Anchor.Title = "String Search";
            PaneRight.Children.Add(_Anchor);
            _Anchor.IsActive = true;
        }
        /// <summary>
        /// Looks for a pane titled "Message" in the right pane. If none exists, one is created
        /// holding this editor's panel and activated. If one exists, this editor adopts its content
        /// when it has no panel yet, then puts its own panel back into that pane and activates it.
        /// </summary>
        private void OuvrirSqlEditorMessages()
        {
            LayoutAnchorablePane PaneRight = MyContext.GetLayoutAnchorablePaneTree();
            Boolean isTrouve = false;
            LayoutAnchorable _Anchor = null;
            foreach (LayoutAnchorable la in PaneRight.Children)
            {
                if (la.Title == "Message")
                {
                    isTrouve = true;
                    _Anchor = la;
                    break;
                }
            }
            if (isTrouve == false)
            {
                if (_monSqlMessage == null)
                    _monSqlMessage = new SqlEditorMessages();

                LayoutAnchorable _Anchor2 = new LayoutAnchorable();
                _Anchor2.Content = _monSqlMessage;
                _Anchor2.Title = "Message";
                PaneRight.Children.Add(_Anchor2);
                _Anchor2.IsActive = true;
            }
            else
            {
                if (_monSqlMessage == null)
                {
                    if (_Anchor != null)
                        _monSqlMessage = _Anchor.Content as SqlEditorMessages;
                    else
                        _monSqlMessage = new SqlEditorMessages();
                }

                if (_Anchor != null)
                {
                    _Anchor.Content = _monSqlMessage;
                    _Anchor.IsActive = true;
                }
            }
        }
        /// <summary>
        /// Same lookup as OuvrirSqlEditorMessages, with the title "Queries History", but the pane
        /// is never activated, so the Messages pane stays in front.
        /// </summary>
        private void OuvrirSqlEditorQueryHistory()
        {
            LayoutAnchorablePane PaneRight = MyContext.GetLayoutAnchorablePaneTree();
            Boolean isTrouve = false;
            LayoutAnchorable _Anchor = null;
            foreach (LayoutAnchorable la in PaneRight.Children)
            {
                if (la.Title == "Queries History")
                {
                    isTrouve = true;
                    _Anchor = la;
                    break;
                }
            }
            if (isTrouve == false)
            {
                if (_monQueryHistory == null)
                    _monQueryHistory = new SqlEditorHistory();

                LayoutAnchorable _Anchor2 = new LayoutAnchorable();
                _Anchor2.Content = _monQueryHistory;
                _Anchor2.Title = "Queries History";
                PaneRight.Children.Add(_Anchor2);
            }
            else
            {
                if (_monQueryHistory == null)
                {
                    if (_Anchor != null)
                        _monQueryHistory = _Anchor.Content as SqlEditorHistory;
                    else
                        _monQueryHistory = new SqlEditorHistory();
                }
                if (_Anchor != null)
                    _Anchor.Content = _monQueryHistory;
            }
        }

        private void miFind_Click(object sender, RoutedEventArgs e)
        {
            this.AfficherRecherche(this.TxtEditSql.SelectedText, Key.F);
        }

        private void miFindReplace_Click(object sender, RoutedEventArgs e)
        {
            // Key.H is not Key.F, so AfficherRecherche opens replace mode.
            this.AfficherRecherche(this.TxtEditSql.SelectedText, Key.H);
        }

        private void BuFind_Click(object sender, RoutedEventArgs e)
        {
            this.AfficherRecherche(this.TxtEditSql.SelectedText, Key.F);
        }

        private void BuFindAndReplace_Click(object sender, RoutedEventArgs e)
        {
            this.AfficherRecherche(this.TxtEditSql.SelectedText, Key.H);
        }

        private void BuSave_Click(object sender, RoutedEventArgs e)
        {
            Sauvegarder();
        }

        /// <summary>
        /// Writes the editor text to a chosen .sql file. The proposed name joins year, month, day,
        /// hour, minute and second with "-", without zero padding, so minute 5 appears as "5".
        /// </summary>
        private void Sauvegarder()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = DateTime.Now.Year.ToString()
                + "-" + DateTime.Now.Month.ToString()
                + "-" + DateTime.Now.Day.ToString()
                + "-" + DateTime.Now.Hour.ToString()
                + "-" + DateTime.Now.Minute.ToString()
                + "-" + DateTime.Now.Second.ToString();
            dlg.DefaultExt = ".sql"; // Default file extension
            dlg.Filter = "Sql Files (.sql)|*.sql"; // Filter files by extension
            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                string filename = dlg.FileName;
                StreamWriter swOut = null;
                try
                {
                    // An existing file is deleted before writing. The following Exists check then
                    // passes, and the file is recreated.
                    if (File.Exists(filename))
                        File.Delete(filename);

                    if (!File.Exists(filename))
                    {
                        swOut = new StreamWriter(filename);
                        // WriteLine adds a line terminator after the text.
                        swOut.WriteLine(TxtEditSql.Text);

                        swOut.Close();
                        swOut = null;
                    }
                }
                finally
                {
                    // Reached with swOut non-null only when the write threw. After a normal write
                    // it was already closed and set to null.
                    if (swOut != null)
                        swOut.Close();
                }
            }
        }

        private void BuOpen_Click(object sender, RoutedEventArgs e)
        {
            Ouvrir();
        }
        /// <summary>
        /// Replaces the whole editor text with the chosen file's contents. Nothing is executed.
        /// </summary>
        private void Ouvrir()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".sql";
            dlg.Filter = "Sql Files (.sql)|*.sql";

            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                string filename = dlg.FileName;
                System.IO.StreamReader sr = null;
                try
                {
                    sr = new StreamReader(filename);
                    TxtEditSql.Text = sr.ReadToEnd();

                }
                finally
                {
                    if (sr != null)
                        sr.Close();
                }
            }
        }

        /// <summary>
        /// Each selection change reconnects and reloads the completion list, even when the same
        /// database is picked again.
        /// </summary>
        private void ComboDB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem lstItem = (ComboBoxItem)ComboDB.SelectedItem;
            _database = lstItem.Tag.ToString();
            ConnecterBase();
        }

        /// <summary>
        /// The row count is shown from the grid of the selected tab's KankuruDataGrid.
        /// </summary>
        private void tabControlResult_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so selections inside a result DataGrid also reach this
            // handler. Those have another Source and are ignored by the TabControl check.
            TabControl tbSender = e.Source as TabControl;
            if(tbSender == null)
                return;
            foreach(TabItem ti in tbSender.Items)
            {
                if (ti.IsSelected)
                {
                    DataGrid dg = (ti.Content as KankuruDataGrid)?.dg;
                    if(dg != null)
                    this.LblRowCount.Content = dg.Items.Count.ToString() + " rows";
                }
            }
        }

        #region Intellisense

        /// <summary>
        /// ListIntelliComplet holds every item loaded for the current connection.
        /// ListIntelliFiltered is the subset shown by the last popup.
        /// </summary>
        private List<IntellItem> ListIntelliComplet = new List<IntellItem>();
        private List<IntellItem> ListIntelliFiltered = new List<IntellItem>();

        /// <summary>
        /// Runs on its own thread with a separate connection, closed as soon as k_Intelli returns.
        /// Each row must have "name", "type_desc" and "more" columns. Only the ItemsSource
        /// assignment is dispatched to the UI thread.
        /// </summary>
        private void LoadIntellisense()
        {
            K_Serveur k_Serveur = new K_Serveur(_server);
            K_Instance k_Instance = new K_Instance(_instance, k_Serveur.Id);
            K_Sql k_Sql = new K_Sql();
            k_Sql.OuvreConnection(k_Instance, _database);

            DataTable _DT = k_Sql.k_Intelli();
            k_Sql.FermeConnection();

            ListIntelliComplet = new List<IntellItem>();
            foreach (DataRow row in _DT.Rows)
            {
                IntellItem item = new IntellItem();
                item.Name = row["name"].ToString();
                item.TypeDesc = row["type_desc"].ToString();
                item.MoreInfo = row["more"].ToString();
                ListIntelliComplet.Add(item);
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                this.lstMethodsSelection.ItemsSource = ListIntelliComplet;
            }));
        }
        #endregion

        #region Autocomplete
        // the last word typed in the text box, compared against the items list
        private String _lastWordCurrent = string.Empty;
        /// <summary>
        /// 0 means no popup typing is in progress, and the helpers then use the live caret.
        /// Otherwise it is the offset where characters typed in the popup list are inserted.
        /// </summary>
        private int _caretOffsetCurrent = 0;

        /// <summary>
        /// Only Ctrl+Space does anything. At offset 0 there is no text before the caret to read a
        /// word from.
        /// </summary>
        private void TxtEditSql_KeyDown(object sender, KeyEventArgs e)
        {
            TextEditor _SenderEdit = sender as TextEditor;
            if (_SenderEdit == null)
                return;
            if (_SenderEdit.CaretOffset == 0)
                return;
            if (e.Key == Key.Space && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                _caretOffsetCurrent = 0;
                // The caret's line-bottom position is in document coordinates. Subtracting
                // ScrollOffset turns it into view coordinates, so the popup appears under the
                // caret even after scrolling.
                Point pt = this.TxtEditSql.TextArea.TextView.GetVisualPosition(TxtEditSql.TextArea.Caret.Position, ICSharpCode.AvalonEdit.Rendering.VisualYPosition.LineBottom) - this.TxtEditSql.TextArea.TextView.ScrollOffset;
                Rect placementRect = new Rect(pt, new Size(200, 0));
                ShowMethodsPopup(placementRect, this.GetLastWord(_SenderEdit), GetLastKeyWord(_SenderEdit));
            }
            else
                return;
        }

        /// <param name="placementRect">the placement rectangle of the popup</param>
        /// <param name="mot">the word to preselect</param>
        /// <param name="motClef">the keyword used to filter the items</param>
        private void ShowMethodsPopup(Rect placementRect, string mot, string motClef)
        {
            // Records where the popup was opened. Typing into the list then inserts at this
            // offset.
            _caretOffsetCurrent = TxtEditSql.CaretOffset;
            this.popupLinqMethods.PlacementTarget = TxtEditSql;

            // position the popup under the current word
            this.popupLinqMethods.PlacementRectangle = placementRect;

            ListIntelliFiltered=new List<IntellItem>();

            // After SELECT-type keywords only "COLUMNS" items are offered, after FROM-type
            // keywords only "USER_TABLE" and "VIEW" items, and in every other case the full list.
            if(motClef==string.Empty)
                ListIntelliFiltered=ListIntelliComplet;
            else
            {
                switch (motClef)
                {
                    case "SELECT":
                        ListIntelliFiltered=ListIntelliComplet.Where(l=>l.TypeDesc=="COLUMNS").ToList();
                        break;
                    case "FROM":
                        ListIntelliFiltered = ListIntelliComplet.Where(l => l.TypeDesc == "USER_TABLE" || l.TypeDesc == "VIEW").ToList();
                        break;
                    default:
                        ListIntelliFiltered = ListIntelliComplet;
                        break;
                }
            }

            
            // fill the list box
            this.lstMethodsSelection.ItemsSource = ListIntelliFiltered;

            // show the popup
            this.popupLinqMethods.IsOpen = true;

            // select first item
            this.lstMethodsSelection.SelectedIndex = 0;

            // preselect a word if exists
            if (mot != string.Empty)
            {
                // Selects the first item whose name starts with the word, compared
                // case-insensitively after trimming. GetLastWord returns " na" for "SELECT na",
                // which trims to "na".
                foreach (IntellItem item in this.lstMethodsSelection.Items)
                {
                    if (item.Name.ToLower().StartsWith(mot.Trim().ToLower()))
                    {
                        this.lstMethodsSelection.SelectedItem = item;
                        this.lstMethodsSelection.ScrollIntoView(this.lstMethodsSelection.SelectedItem);
                        break;
                    }
                }
            }
            // focus the methods list
            this.lstMethodsSelection.Focus();

        }

        /// <summary>
        /// Return and Tab insert the selected item, and Escape closes the popup. Other keys are
        /// left unhandled, so characters still reach lstMethodsSelection_TextInput.
        /// </summary>
        private void OnMethodsSelectionKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // select text:
                case Key.Return:
                    SelectWordInIntellisense(sender);
                    e.Handled = true;
                    break;
                case Key.Tab:
                    SelectWordInIntellisense(sender);
                    e.Handled = true;
                    break;
                // close the popup:
                case Key.Escape:
                    this.popupLinqMethods.IsOpen = false;
                    this.TxtEditSql.Focus();
                    break;
                //continue editing:
                default:
                    break;
            }
        }

        private void lstMethodsSelection_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectWordInIntellisense(sender);
        }


        /// <summary>
        /// Keeps typing going while the list has focus. Each accepted character goes into the
        /// editor at _caretOffsetCurrent, is appended to _lastWordCurrent, and the selection jumps
        /// to the first item matching the longer prefix, or stays on item 0 when none match.
        /// </summary>
        private void lstMethodsSelection_TextInput(object sender, TextCompositionEventArgs e)
        {
            string strChar =  e.Text;
            if (!IsValidChar(strChar))
                return;
            this.TxtEditSql.Text=this.TxtEditSql.Text.Insert(_caretOffsetCurrent,strChar);
            _caretOffsetCurrent ++;
            _lastWordCurrent += strChar;
            lstMethodsSelection.SelectedIndex = 0;
                   // preselect a word if exists
                    if (_lastWordCurrent != string.Empty)
                    {
                        foreach (IntellItem item in this.lstMethodsSelection.Items)
                        {
                            if (item.Name.ToLower().StartsWith(_lastWordCurrent.Trim().ToLower()))
                            {
                                this.lstMethodsSelection.SelectedItem = item;
                                this.lstMethodsSelection.ScrollIntoView(this.lstMethodsSelection.SelectedItem);
                                break;
                            }
                        }
                    }
        }

        /// <summary>
        /// The input is upper-cased and searched for in the list string. Because entries are
        /// separated by spaces, a typed space is found too, and an empty string matches at index 0.
        /// </summary>
        private bool IsValidChar(string _char)
        {
            string listChar = "A Z E R T Y U I O P Q S D F G H J K L M W X C V B N 0 1 2 3 4 5 6 7 8 9 & é - è _ ç à < > ; : ! ù µ £ $ ¤ | # ~ ²";
            return listChar.IndexOf(_char.ToUpper()) != -1;
        }
        #endregion

        #region Intellisense (mot complet)
        /// <summary>
        /// Replaces the word being typed with the selected item's name and puts the caret after it.
        /// </summary>
        private void SelectWordInIntellisense(object sender)
        {
            // close the popup first:
            this.popupLinqMethods.IsOpen = false;

            ListBox senderList = sender as ListBox;
            if (senderList == null)
                return;

            IntellItem curentItem = senderList.SelectedItem as IntellItem;
            if (curentItem == null)
                return;

            string strword = curentItem.Name.ToString();

            int idxReplace = 0;
            // A zero _caretOffsetCurrent means the popup session offset is unset, so the live
            // caret is used.
            if (_caretOffsetCurrent == 0)
                idxReplace = this.TxtEditSql.CaretOffset;
            else
                idxReplace = _caretOffsetCurrent;
            string strlastWord = GetLastWord(TxtEditSql);

            // A last word of just " " means the caret follows a space, so the name is inserted
            // without removing anything.
            if (strlastWord == " ")
            {
                this.TxtEditSql.Text = this.TxtEditSql.Text.Insert(idxReplace, strword);
                this.TxtEditSql.CaretOffset = idxReplace + strword.Length;
            }
            else
            {
                // The last word starts with its space or dot separator. The +1 and the length
                // minus 1 keep that separator. For "SELECT na" with offset 9, " na" is found at 6,
                // "na" is removed at 7, and "name" is inserted, leaving the caret at 11.
                int indDeb = this.TxtEditSql.Text.IndexOf(strlastWord, idxReplace - strlastWord.Length) + 1;
                this.TxtEditSql.Text = this.TxtEditSql.Text.Remove(indDeb, strlastWord.Length - 1);
                this.TxtEditSql.Text = this.TxtEditSql.Text.Insert(indDeb, strword);
                this.TxtEditSql.CaretOffset = indDeb + strword.Length;
            }

            this.TxtEditSql.Focus();
        }

        /// <summary>
        /// return the word/identifier that is being typed
        /// </summary>
        /// <param name="txtBox">text box to extract the word from</param>
        /// <returns></returns>
        private string GetLastWord(TextEditor txtBox)
        {
            // Returns the text from the last space or dot before the offset up to the offset,
            // separator included. No separator means the text starts at 0. The result is also
            // stored in _lastWordCurrent, which lstMethodsSelection_TextInput keeps extending.
            string text = txtBox.Text;

            int index, indexSpace, indexPoint;
            if (_caretOffsetCurrent == 0)
            {
                indexSpace = text.LastIndexOf(' ', txtBox.CaretOffset - 1);
                indexPoint = text.LastIndexOf('.', txtBox.CaretOffset - 1);
            }
            else
            {
                indexSpace = text.LastIndexOf(' ', _caretOffsetCurrent - 1);
                indexPoint = text.LastIndexOf('.', _caretOffsetCurrent - 1);
            }
            if (indexSpace > indexPoint)
                index = indexSpace;
            else
                index = indexPoint;
            if (index == -1)
                index = 0;
            string retour;
            if (_caretOffsetCurrent == 0)
                retour = text.Substring(index, txtBox.CaretOffset - index);
            else
                retour = text.Substring(index, _caretOffsetCurrent - index);

            // save as last
            _lastWordCurrent = retour;

            return retour;
        }

        /// <summary>
        /// Takes the last space-separated token before the offset, upper-cased. SELECT, WHERE and
        /// BY map to "SELECT", FROM and JOIN map to "FROM", and anything else gives "". For "SELECT
        /// * FROM " with the caret at 14, the cut at 13 leaves "SELECT * FROM", which gives "FROM".
        /// </summary>
        private string GetLastKeyWord(TextEditor txtBox)
        {
            string text = txtBox.Text.ToUpper();
            string retour = "";
            int index;
            if (_caretOffsetCurrent == 0)
                index = txtBox.CaretOffset - 1;
            else
                index= _caretOffsetCurrent;
            text = text.Substring(0, index);

            // Only spaces split tokens, so a keyword joined to earlier text by a line break, as in
            // "*\nFROM", does not match any case.
            string[] tEleme = text.Split(' ');
            if (tEleme.Count() == 0)
                return retour;
            text = tEleme[tEleme.Count() - 1].ToString();
            switch (text)
            {
                case "SELECT":
                    retour = "SELECT";
                    break;
                case "WHERE":
                    retour = "SELECT";
                    break;
                case "BY":
                    retour = "SELECT";
                    break;
                case "FROM":
                    retour = "FROM";
                    break;
                case "JOIN":
                    retour = "FROM";
                    break;
                default:
                    retour = "";
                    break;
            }
            return retour;
        }

        #endregion

        /// <summary>
        /// Preview events reach the popup before the list, so Up and Down are handled here with
        /// bounds checks. Marking them handled stops the list from also moving its selection.
        /// </summary>
        private void popupLinqMethods_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // when the cursor moves accross the list and reaches
                // the end/beggining of the list, the popup should move to the 
                // next/previous line and the cursor should move ih the intellisense text
                // press up
                case Key.Up:
                    if (this.lstMethodsSelection.SelectedIndex > 0)
                    {
                        this.lstMethodsSelection.SelectedIndex--;
                        this.lstMethodsSelection.ScrollIntoView(this.lstMethodsSelection.SelectedItem);
                    }
                    e.Handled = true;
                    break;

                // when the cursor moves accross the list and reaches
                // the end/beggining of the list, the popup should move to the 
                // next/previous line and the cursor should move ih the intellisense text
                // press down
                case Key.Down:
                    if (this.lstMethodsSelection.SelectedIndex < this.lstMethodsSelection.Items.Count - 1)
                    {
                        this.lstMethodsSelection.SelectedIndex++;
                        this.lstMethodsSelection.ScrollIntoView(this.lstMethodsSelection.SelectedItem);
                    }
                    e.Handled = true;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Pairs a message text with its Color. Both can be changed after construction.
        /// </summary>
        private class InfoMessage
        {
            private String _message;
            private Color _couleur;

            public InfoMessage(String pMessage, Color pCouleur)
            {
                _message = pMessage;
                _couleur = pCouleur;
            }

            public String Message
            {
                get { return _message; }
                set { _message = value; }
            }

            public Color Couleur
            {
                get { return _couleur; }
                set { _couleur = value; }
            }
        }
    }
}
