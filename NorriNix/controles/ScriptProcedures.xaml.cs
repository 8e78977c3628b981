/*
 * Lets the user pick tables of the context database and generate a SQL script of stored procedures
 * for each one (list, select, delete, update, insert and select TVP), each kind with its own
 * editable header text. On load, the table list is fetched on a background thread registered under
 * the content id, and the header editors are filled from saved configuration. Clicking the script
 * button first copies the selected tables, checkbox states and header texts into fields on the UI
 * thread, then starts a worker that reads only those fields. The worker sends the finished script
 * back through the Dispatcher. Header edits can be saved back to configuration.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Highlighting;
using KankuruLL;
using KMO;
using System.Xml;
using System.Linq;

namespace NorriNix.controles
{
    public partial class ScriptProcedures : UserControl
    {
        /// <summary>
        /// Key under which every worker thread of this control is registered with
        /// KankuruHelper.RegisterThread.
        /// </summary>
        private String _contentId = String.Empty;

        /// <summary>
        /// Filled on the UI thread in BuScript_Click and read by AsyncScript on the worker; it is
        /// cleared on each run, so only the tables selected in the latest run are scripted.
        /// </summary>
        private List<K_Table> ListeTables = new List<K_Table>();

        //parametres
        private string _server;
        private string _instance;
        private string _database;
        /// <summary>
        /// Flags for each procedure kind and the header text for each kind, copied from the
        /// checkboxes and editors by BuScript_Click so that AsyncScript never touches WPF controls.
        /// </summary>
        private bool _list;
        private bool _select;
        private bool _delete;
        private bool _update;
        private bool _insert;
        private bool _selectTVP;
        private string _hlist;
        private string _hselect;
        private string _hdelete;
        private string _hupdate;
        private string _hinsert;
        private string _hSelectTVP;

        public ScriptProcedures(string pContentId)
        {
            _contentId = pContentId;

            InitializeComponent();

            // Context values are read once here and kept as strings, so later context changes do
            // not affect this control.
            _server = MyContext.GetServer();
            _instance = MyContext.GetInstance();
            _database = MyContext.GetDatabase();

            // Must run after InitializeComponent because it assigns highlighting to the editors
            // declared in XAML.
            Highlighter();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadTableList();
            LoadHeader();
        }

        public void LoadTableList()
        {
            busyAnimation.Visibility = Visibility.Visible;

            K_Serveur srv = new K_Serveur(_server);
            K_Instance ins = new K_Instance(_instance, srv.Id);

            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(AsyncLoadTableList));
            KankuruHelper.RegisterThread(thread, _contentId);
            thread.Start();
        }

        /// <summary>
        /// Runs on the worker thread; any change to controls has to go through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private void AsyncLoadTableList()
        {
            K_Serveur ser = new K_Serveur(_server);
            K_Instance ins = new K_Instance(_instance, ser.Id);
            Exception exc;
            // The database is found by exact name match; SingleOrDefault yields null when none
            // matches and throws when more than one does.
            K_DataBase dbs = ins.GetListeDatabase(out exc).Where(da => da.Nom == _database).SingleOrDefault();
            if (dbs == null)
            {
                // Shows the exception from GetListeDatabase if there was one, otherwise a
                // not-found message, and stops without filling the grid.
                Exception err = exc ?? new Exception("Database " + _database + " not found.");
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                delegate()
                {
                    busyAnimation.Visibility = Visibility.Hidden;
                    ExceptionBox box = new ExceptionBox(err, false);
                    box.ShowDialog();
                }));
                return;
            }
            List<K_Table> listeTable = dbs.GetListeTable(out exc);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,new Action(
            delegate()
            {
                dataGridTables.ItemsSource = listeTable;
                // Every table starts selected, so a script run with no changes covers the whole
                // database.
                dataGridTables.SelectAll();
                
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        private void Highlighter()
        {
            IHighlightingDefinition customHighlighting;
            // Reads the SQL.xshd resource embedded in MainWindow's assembly; if it is missing, the
            // exception escapes the constructor.
            using (System.IO.Stream s = typeof(MainWindow).Assembly.GetManifestResourceStream("NorriNix.SQL.xshd"))
            {
                if (s == null)
                    throw new InvalidOperationException("Could not find embedded resource");
                using (XmlReader reader = new XmlTextReader(s))
                {
                    customHighlighting = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(reader, HighlightingManager.Instance);
                }
            }

            // The definition is registered under the name "SQL", and each editor then gets that
            // same definition by name.
            HighlightingManager.Instance.RegisterHighlighting("SQL", new string[] { ".cool" }, customHighlighting);
            TxtEditSql.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
            TxtHeaderList.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
            TxtHeaderSelect.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
            TxtHeaderInsert.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
            TxtHeaderUpdate.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
            TxtHeaderDelete.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
            TxtHeaderSelectTVP.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
        }

        private void textEditor_TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            //blocage du caractère espace
            if (e.Text == " ")
                e.Handled = true;
        }

        private void BuScript_Click(object sender, RoutedEventArgs e)
        {
            busyAnimation.Visibility = Visibility.Visible;

            K_Serveur ser = new K_Serveur(_server);
            K_Instance ins = new K_Instance(_instance, ser.Id);

            // The previous run's tables are dropped before the current grid selection is
            // collected.
            ListeTables.Clear();

            Exception exc;
            K_DataBase dbs = ins.GetListeDatabase(out exc).Where(da => da.Nom == _database).SingleOrDefault();

            foreach (K_Table tab in dataGridTables.SelectedItems)
            {
                tab.InstanceName = ins.Name;
                tab.ServeurName = ser.Name;
                tab.DbName = _database;
                ListeTables.Add(tab);
            }

            // IsChecked is nullable, so .Value needs each checkbox to be checked or unchecked
            // rather than indeterminate.
            _list = CBList.IsChecked.Value;
            _select = CBSelect.IsChecked.Value;
            _delete = CBDelete.IsChecked.Value;
            _update = CBUpdate.IsChecked.Value;
            _insert = CBInsert.IsChecked.Value;
            _selectTVP = CBSelectTVP.IsChecked.Value;
            _hlist = TxtHeaderList.Text; _hselect = TxtHeaderSelect.Text; _hdelete = TxtHeaderDelete.Text; _hupdate = TxtHeaderUpdate.Text; _hinsert = TxtHeaderInsert.Text; _hSelectTVP = TxtHeaderSelectTVP.Text;

            // Registered under the same content id as the table-loading thread.
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(AsyncScript));
            KankuruHelper.RegisterThread(thread, _contentId);
            thread.Start();
        }

        private void AsyncScript()
        {
            StringBuilder sb = new StringBuilder();
            // The script opens with USE on the context database and a GO separator, so the
            // generated procedures are created in that database.
            sb.AppendLine(string.Format("USE {0}", _database));
            sb.AppendLine("GO");

            sb.AppendLine("");

            int errorCount = 0;
            Boolean error;
            foreach (K_Table tab in ListeTables)
            {
                // Each table adds its generated text even when it reports an error through the out
                // flag; failures only increase the count.
                sb.AppendLine(tab.GenererProcedures(_list, _select, _delete, _update, _insert, _selectTVP, _hlist, _hselect, _hdelete, _hupdate, _hinsert, _hSelectTVP, out error));
                if (error) errorCount++;
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
            delegate()
            {
                TxtEditSql.Text = sb.ToString();
                busyAnimation.Visibility = Visibility.Hidden;

                // For example, with five tables selected and two failing, the script still shows
                // all five outputs and the box reads "2 tables can't be scripted".
                if (errorCount > 0)
                {
                    ExceptionBox exc = new ExceptionBox(new Exception(errorCount.ToString() + " tables can't be scripted. Check comments in script generated."), true);
                    exc.ShowDialog();
                }
            }));
        }

        private void BuReset_Click(object sender, RoutedEventArgs e)
        {
            // Restores defaults: every procedure kind checked, every table selected, and headers
            // reloaded from saved configuration, which discards unsaved header edits.
            CBSelect.IsChecked = true;
            CBList.IsChecked = true;
            CBInsert.IsChecked = true;
            CBUpdate.IsChecked = true;
            CBDelete.IsChecked = true;
            CBSelectTVP.IsChecked = true;

            dataGridTables.SelectAll();

            LoadHeader();
        }

        private void LoadHeader()
        {
            // Out parameters are in the order list, select, insert, update, delete, TVP, which
            // differs from the argument order of GenererProcedures, so match them by name when
            // changing either call.
            K_Configuration.ChargerHeader(out _hlist, out _hselect, out _hinsert,out _hupdate, out _hdelete, out _hSelectTVP);

            TxtHeaderList.Text = _hlist;
            TxtHeaderSelect.Text = _hselect;
            TxtHeaderInsert.Text = _hinsert;
            TxtHeaderUpdate.Text = _hupdate;
            TxtHeaderDelete.Text = _hdelete;
            TxtHeaderSelectTVP.Text = _hSelectTVP;
        }

        private void BuHelp_Click(object sender, RoutedEventArgs e)
        {
            ExceptionBox exc = new ExceptionBox(new Exception("In header, you can use dynamic values :\r\n{0} = table name\r\n{1} = Date"), true);
            // Shown with Show rather than ShowDialog, so this help box does not block the control.
            exc.Show();
        }

        private void BuBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saves the editors' current text, not the fields, so edits made since the last
                // script run are also stored.
                K_Configuration.SauvegarderHeader(TxtHeaderList.Text, TxtHeaderSelect.Text, TxtHeaderInsert.Text, TxtHeaderUpdate.Text, TxtHeaderDelete.Text, TxtHeaderSelectTVP.Text);
                ExceptionBox exc = new ExceptionBox(new Exception("Headers saved"), true);
                exc.ShowDialog();
            }
            catch (Exception exc)
            {
                ExceptionBox exc2 = new ExceptionBox(exc, false);
                exc2.ShowDialog();
            }
        }
    } 
}
