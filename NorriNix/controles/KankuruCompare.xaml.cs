/*
 * WPF user control that picks two SQL Server databases, possibly on different instances, and lists
 * how their objects differ. A background thread fills both server combos; choosing a server loads
 * its databases, and choosing a database stores the instance and the database name in fields. The
 * Compare button copies every option and category checkbox into fields, resets the shared
 * per-category name lists and starts Comparer on a worker thread. Comparer walks each checked
 * category through SMO and hands each result to AfficherListe, which posts it to the UI thread,
 * where a title opens a new top tree node and every other row goes under the newest title.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using KankuruChart;
using KankuruLL;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Array = System.Array;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
using Window = System.Windows.Window;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour KankuruCompare.xaml
    /// </summary>
    public partial class KankuruCompare : UserControl
    {
        /// <summary>
        /// Identifier given to the constructor and passed to KankuruHelper.RegisterThread with each
        /// thread this control starts.
        /// </summary>
        private string _contentId = String.Empty;
        /// <summary>
        /// The comparison thread started by BuCompare_Click. The Stop branch reads its state, and
        /// it can only reach that branch after a comparison has assigned it, because the button
        /// shows "Stop" only from that point.
        /// </summary>
        private Thread t1;

        /// <summary>
        /// One list of object names per category, all emptied when a comparison starts. For
        /// synonyms, users, user-defined types and aggregates, and logins, the same list is passed
        /// to both CheckObjet and CheckObjet2, so the base-2 pass of a category sees what the
        /// base-1 pass recorded.
        /// </summary>
        private List<string> _listeTableVerifie = new List<string>();
        private List<string> _listeVueVerifie = new List<string>();
        private List<string> _listeSPVerifie = new List<string>();
        private List<string> _listeFonctionVerifie = new List<string>();
        private List<string> _listeSynonymesVerifie = new List<string>();
        private List<string> _listeUserDefinedDataTypesVerifie = new List<string>();
        private List<string> _listeUserDefinedAggregatesVerifie = new List<string>();
        private List<string> _listeUserDefinedTableTypesVerifie = new List<string>();
        private List<string> _listeUserVerifie = new List<string>();
        private List<string> _listeDatabaseRoleVerifie = new List<string>();
        private List<string> _listeApplicationRoleVerifie = new List<string>();
        private List<string> _listeSchemaVerifie = new List<string>();
        private List<string> _listeFKVerifie = new List<string>();
        private List<string> _listeTriggerVerifie = new List<string>();
        private List<string> _listeIndexVerifie = new List<string>();
        private List<string> _listeJobVerifie = new List<string>();
        private List<string> _listeJobAlertVerifie = new List<string>();
        private List<string> _listeJobOperatorVerifie = new List<string>();
        private List<string> _listeJobProxiesVerifie = new List<string>();
        private List<string> _listeLoginVerifie = new List<string>();
        /// <summary>
        /// Names of the tables whose data is compared. Comparer keeps a base-1 table only if Schema
        /// + "." + Name is in this list. It is filled from the table list loaded for base 1 and
        /// edited by the row checkboxes; the Contains checks keep each name at most once.
        /// </summary>
        private List<string> _listeTableFiltre = new List<string>();

        /// <summary>
        /// Instances on each side. They are set when a database is selected and built again from
        /// the server combo tags when a comparison starts; BuSwitch_Click reads their Id.
        /// </summary>
        private K_Instance monInstance1;
        private K_Instance monInstance2;

        /// <summary>
        /// Selected database names. Besides feeding the comparison, the server selection handlers
        /// use them to reselect a database of the same name after the instance changes, which
        /// BuSwitch_Click relies on.
        /// </summary>
        private string _base1;
        private string _base2;
        /// <summary>
        /// Count of rows with a difference or an exception. It is reset on the worker at the start
        /// of Comparer and incremented on the UI thread in AfficherListe.
        /// </summary>
        private int _nbDifference;
        /// <summary>
        /// Start time captured as text when Compare is clicked, shown in the final summary title.
        /// </summary>
        private string _startDate;
        /// <summary>
        /// Number of progress steps, one per checked category. Jobs, job notifications and job
        /// schedules count as a single step because Comparer handles them in one section.
        /// </summary>
        private int _progTotal;

        /// <summary>
        /// Option flags copied from the checkboxes before the worker starts. This lets Comparer
        /// read plain fields instead of WPF controls, which may only be touched on the dispatcher
        /// thread.
        /// </summary>
        private bool _ignoreCaseSensitive;
        private bool _ignoreBracket;
        private bool _checkComment;
        private bool _isStrictMode;
        /// <summary>
        /// When set, AfficherListe shows only titles and rows with a difference.
        /// </summary>
        private bool _isErrorOnly;
        /// <summary>
        /// When set, AfficherListe drops every row whose IsExists is true, before the error-only
        /// filter is applied.
        /// </summary>
        private bool _isWhenExistsOnly;

        /// <summary>
        /// One flag per category. Each flag enables one section of Comparer and adds one step to
        /// _progTotal; the three job flags share one section and one step.
        /// </summary>
        private bool _isApplicationRole;
        private bool _isData;
        private bool _isDatabaseOption;
        private bool _isDatabaseRole;
        private bool _isFK;
        private bool _isIndex;
        private bool _isInstanceConfig;
        private bool _isSchema;
        private bool _isSP;
        private bool _isSynonym;
        private bool _isTable;
        private bool _isTrigger;
        private bool _isUDF;
        private bool _isUser;
        private bool _isUserDefinedAggregate;
        private bool _isUserDefinedDataType;
        private bool _isUserDefinedTableType;
        private bool _isView;
        private bool _isJob;
        private bool _isJobSchedule;
        private bool _isJobNotification;
        private bool _isAgentAlert;
        private bool _isAgentOperator;
        private bool _isAgentProxies;
        private bool _isLogin;

        /// <summary>
        /// Scripting options: DriAll is set in the constructor and NoCollation is taken from
        /// CheckBoxCollation at each comparison start.
        /// </summary>
        private ScriptingOptions _so = new ScriptingOptions();
        private StringComparer _sc;
        private StringComparer _sc2 = StringComparer.CurrentCultureIgnoreCase;

        /// <summary>
        /// The content id must be stored before ChargerListeInstance runs, because that method
        /// registers its thread with it. InitializeComponent must come before any use of the named
        /// controls. The instance list loads asynchronously, so both server combos are still empty
        /// when the constructor returns.
        /// </summary>
        public KankuruCompare(String pContentId)
        {
            _contentId = pContentId;
            InitializeComponent();

            CBStructure.IsChecked = true;

            ChargerListeInstance();

            _so.DriAll = true;
        }

        /// <summary>
        /// Splits the tree's width into 30 equal units: 5.5, 5.5, 2, 5.5 and 11.5 units, with 30
        /// pixels taken off the last column. For example, a width of 900 gives 30-pixel units and
        /// columns of 165, 165, 60, 165 and 315. Widths of 80 or less, such as before the first
        /// layout pass when RenderSize is zero, leave the columns as they are.
        /// </summary>
        private void ReorganiserColonnes()
        {
            var actualWidth = TreeListViewResult.RenderSize.Width;
            if (actualWidth > 80)
            {
                var margeW = actualWidth/30;
                TreeListViewResult.Columns[0].Width = margeW*5.5;
                TreeListViewResult.Columns[1].Width = margeW*5.5;
                TreeListViewResult.Columns[2].Width = margeW*2;
                TreeListViewResult.Columns[3].Width = margeW*5.5;
                TreeListViewResult.Columns[4].Width = (margeW*11.5) - 30;
            }
        }

        #region Method
        /// <summary>
        /// Starts the instance loading on its own thread so the UI stays responsive while servers
        /// are queried.
        /// </summary>
        private void ChargerListeInstance()
        {
            var t = new Thread(AsyncChargerListeInstance);
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start();
        }

        /// <summary>
        /// Runs on the worker. Every UI change goes through Dispatcher.BeginInvoke, and actions
        /// queued at the same priority run in the order they were queued. Every instance of every
        /// server listed by ToolBox.ListeDesServeur is collected before any combo is touched.
        /// </summary>
        private void AsyncChargerListeInstance()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    busyAnimationTop.Visibility = Visibility.Visible;
                }));

            List<K_Instance> _listeDesInstances = new List<K_Instance>();
            Exception _ex = null;

            List<int> _listeServeur = ToolBox.ListeDesServeur();
            foreach (int unServeurId in _listeServeur)
            {
                K_Serveur serveurCourant = new K_Serveur(unServeurId);
                List<int> _listeInstanceServeur = serveurCourant.ListeDesInstance(out _ex);
                foreach (int i in _listeInstanceServeur)
                {
                    K_Instance instance = new K_Instance(i);
                    _listeDesInstances.Add(instance);
                }
            }

            // On a reported error, the exception dialog is shown and the method returns without
            // filling either combo.
            if (_ex != null)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    ExceptionBox exceptionBox = new ExceptionBox(_ex, false);
                    exceptionBox.ShowDialog();
                }));
                return;
            }

            // Only the first instance is preselected, on both sides. Selecting it raises the
            // server SelectionChanged handlers, which load that instance's databases.
            var premier = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    foreach (K_Instance unSrv in _listeDesInstances)
                    {
                        K_Serveur _serveur = new K_Serveur(unSrv.K_serveur_id);
                        ComboBoxItem cbi1 = new ComboBoxItem();
                        cbi1.Tag = unSrv.Id;
                        // The displayed label is "server\instance"; the Tag keeps the instance id
                        // that the selection handlers parse back with int.Parse.
                        cbi1.Content = _serveur.Name + @"\" + unSrv.Name;
                        if (premier)
                        {
                            cbi1.IsSelected = true;
                            premier = false;
                        }
                        // Each combo gets its own ComboBoxItem, because a WPF element can belong
                        // to only one items control.
                        ComboBoxItem cbi2 = new ComboBoxItem();
                        cbi2.Tag = cbi1.Tag;
                        cbi2.Content = cbi1.Content;
                        cbi2.IsSelected = cbi1.IsSelected;
                        ComboServer1.Items.Add(cbi1);
                        ComboServer2.Items.Add(cbi2);
                    }
                }));
            // This is queued after the fill action at the same priority, so the busy animation
            // hides only once both combos are filled.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    busyAnimationTop.Visibility = Visibility.Hidden;
                }));
        }

        /// <summary>
        /// Runs on the UI thread and calls GetListeDb synchronously before posting the combo fill.
        /// A remembered _base1 wins if the new instance has a database of that name; otherwise the
        /// first database is selected. For example, with _base1 = "Sales" and databases [master,
        /// Sales], the Exists check clears premier before master is examined, so Sales is selected.
        /// If Sales is missing, master is selected.
        /// </summary>
        private void ComboServer1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int _instance = int.Parse((ComboServer1.SelectedItem as ComboBoxItem).Tag.ToString());
            bool premier = true;

            List<K_DataBase> _listeDatabase = GetListeDb(_instance);

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    // Clearing and refilling happen in the same dispatched action.
                    // ComboDb1_SelectionChanged posts its own work, so by the time that work runs
                    // it sees the refilled list.
                    ComboDb1.Items.Clear();
                    foreach (var d in _listeDatabase)
                    {
                        ComboBoxItem cbi = new ComboBoxItem();
                        cbi.Tag = d.Nom;
                        cbi.Content = d.Nom;
                        if (_base1 != null)
                        {
                            if (_listeDatabase.Exists(db => db.Nom == _base1))
                                premier = false;
                        }
                        if (premier || d.Nom == _base1)
                        {
                            cbi.IsSelected = true;
                            premier = false;
                        }
                        ComboDb1.Items.Add(cbi);
                    }
                }));
        }

        /// <summary>
        /// Mirror of ComboServer1_SelectionChanged for side 2, using _base2 as the database to
        /// keep.
        /// </summary>
        private void ComboServer2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int _instance = int.Parse((ComboServer2.SelectedItem as ComboBoxItem).Tag.ToString());
            bool premier = true;
            List<K_DataBase> _listeDatabase = GetListeDb(_instance);

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    ComboDb2.Items.Clear();
                    foreach (var d in _listeDatabase)
                    {
                        ComboBoxItem cbi = new ComboBoxItem();
                        cbi.Tag = d.Nom;
                        cbi.Content = d.Nom;
                        if (_base2 != null)
                        {
                            if (_listeDatabase.Exists(db => db.Nom == _base2))
                                premier = false;
                        }
                        if (premier || d.Nom == _base2)
                        {
                            cbi.IsSelected = true;
                            premier = false;
                        }
                        ComboDb2.Items.Add(cbi);
                    }
                }));
        }

        /// <summary>
        /// Swaps the two sides. It reads monInstance1 and monInstance2, so both databases must
        /// already have been selected. The stored database names are swapped first, so the
        /// selection handlers pick the swapped names. For example, A/Sales versus B/Test becomes
        /// _base1 = Test and _base2 = Sales; selecting B in ComboServer1 then reloads ComboDb1 and
        /// selects Test.
        /// </summary>
        private void BuSwitch_Click(object sender, RoutedEventArgs e)
        {
            string _instance1 = monInstance1.Id.ToString();
            string _instance2 = monInstance2.Id.ToString();
            // These locals shadow the fields and keep the old names, so both fields can be
            // overwritten without a temporary variable.
            string _base1 = this._base1;
            string _base2 = this._base2;
            this._base1 = _base2;
            this._base2 = _base1;

            // On different instances, only the server combos change and their handlers reselect
            // the databases. On the same instance, the server selections would not change, so the
            // database combos are reselected directly.
            if (_instance1 != _instance2)
            {
                foreach (ComboBoxItem cbi in ComboServer1.Items)
                {
                    if (cbi.Tag.ToString() == _instance2)
                        cbi.IsSelected = true;
                }
                foreach (ComboBoxItem cbi in ComboServer2.Items)
                {
                    if (cbi.Tag.ToString() == _instance1)
                        cbi.IsSelected = true;
                }
            }
            else
            {
                foreach (ComboBoxItem cbi in ComboDb1.Items)
                {
                    if (cbi.Tag.ToString() == this._base1)
                        cbi.IsSelected = true;
                }
                foreach (ComboBoxItem cbi in ComboDb2.Items)
                {
                    if (cbi.Tag.ToString() == this._base2)
                        cbi.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Builds a fresh K_Instance from the id on each call and returns its database list.
        /// </summary>
        List<K_DataBase> GetListeDb(int _instance)
        {
            Exception _ex = null;
            K_Instance monInstance = new K_Instance(_instance);
            return monInstance.GetListeDatabase(out _ex);
        }

        /// <summary>
        /// Builds a K_DataBase from the database name plus the instance and server names resolved
        /// from the id, then returns its schema list.
        /// </summary>
        List<K_Shema> GetListeShema(int _instance, string _db)
        {
            K_Instance monInstance = new K_Instance(_instance);
            K_Serveur monServeur = new K_Serveur(monInstance.K_serveur_id);
            K_DataBase monDb = new K_DataBase(_db, monInstance.Name, monServeur.Name);
            return monDb.GetListeShema();
        }

        /// <summary>
        /// The work is posted to the dispatcher so it reads ComboDb1's selection after any fill in
        /// progress has finished. An empty list is ignored.
        /// </summary>
        private void ComboDb1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    if (ComboDb1.Items.Count == 0)
                        return;
                    // The instance is taken from the server combo at this moment, so the instance
                    // and the database always come from the same side-1 selection.
                    ComboBoxItem cbi = ComboServer1.SelectedItem as ComboBoxItem;
                    int srv_id = int.Parse(cbi.Tag.ToString());
                    monInstance1 = new K_Instance(srv_id);
                    cbi = ComboDb1.SelectedItem as ComboBoxItem;
                    if (cbi == null)
                    {
                        ExceptionBox eb = new ExceptionBox(new Exception("Unable to select a Database in this Instance."), true);
                        eb.ShowDialog();
                        return;
                    }
                    _base1 = cbi.Tag.ToString();

                    // The table filter depends on base 1, so it is dropped. Toggling a checked
                    // CBData off and back on raises its Unchecked and Checked events again, so
                    // whatever handles them runs for the new database.
                    ComboBoxTableFiltre.ItemsSource = null;
                    if (CBData.IsChecked.Value)
                    {
                        CBData.IsChecked = false;
                        CBData.IsChecked = true;
                    }
                }));
        }

        /// <summary>
        /// Same as ComboDb1_SelectionChanged for side 2, without resetting the table filter, which
        /// depends only on base 1.
        /// </summary>
        private void ComboDb2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    if (ComboDb2.Items.Count == 0)
                        return;
                    ComboBoxItem cbi = ComboServer2.SelectedItem as ComboBoxItem;
                    int srv_id = int.Parse(cbi.Tag.ToString());
                    monInstance2 = new K_Instance(srv_id);
                    cbi = ComboDb2.SelectedItem as ComboBoxItem;
                    if (cbi == null)
                    {
                        ExceptionBox eb = new ExceptionBox(new Exception("Unable to select a Database in this Instance."), true);
                        eb.ShowDialog();
                        return;
                    }
                    _base2 = cbi.Tag.ToString();
                }));
        }
        #endregion Method

        /// <summary>
        /// Shows the data busy animation and loads the table filter on a local thread, separate
        /// from the comparison thread field.
        /// </summary>
        private void ChargerComboTableFiltre()
        {
            busyAnimationData.Visibility = Visibility.Visible;
            Thread t1 = new Thread(ChargerComboTableFiltreAsync);
            KankuruHelper.RegisterThread(t1, _contentId);
            t1.Start();
        }
        /// <summary>
        /// Runs on the worker. It returns early when no side-1 instance is known or the database
        /// name is empty.
        /// </summary>
        private void ChargerComboTableFiltreAsync()
        {
            if (monInstance1 == null)
                return;
            if (_base1 == "")
                return;

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    busyAnimationData.Visibility = System.Windows.Visibility.Visible;
                }));
            K_Serveur monServeur = new K_Serveur(monInstance1.K_serveur_id);
            K_DataBase maDb = new K_DataBase(_base1, monInstance1.Name, monServeur.Name);
            DataTable listeTable = new DataTable(); 
            // If loading fails, the dialog is posted and listeTable stays the empty table created
            // above. The loop then adds nothing and the combo gets an empty view.
            try
            {
                listeTable = maDb.GetListeTableChecked();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        busyAnimationData.Visibility = System.Windows.Visibility.Hidden;
                        ExceptionBox eb = new ExceptionBox(ex, false);
                        eb.ShowDialog();
                    }));
            }
            // Every loaded table name starts in the filter. Comparer builds names as Schema + "."
            // + Name, so the "name" column must use that same form for a table to take part in the
            // Data section.
            foreach (var unRow in listeTable.Rows)
            {
                var name = ((DataRow)unRow)["name"].ToString();
                if (!_listeTableFiltre.Contains(name))
                    _listeTableFiltre.Add(name);
            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    ComboBoxTableFiltre.ItemsSource = listeTable.DefaultView;
                    busyAnimationData.Visibility = System.Windows.Visibility.Hidden;
                }));
        }

        /// <summary>
        /// The checkbox Tag holds the table name. The Contains check keeps the list free of
        /// duplicates when a box is checked again.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var name = (sender as CheckBox).Tag.ToString();
            if (!_listeTableFiltre.Contains(name))
                _listeTableFiltre.Add(name);
        }

        /// <summary>
        /// Removes the table from the data comparison; unchecking a name not in the list changes
        /// nothing.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var name = (sender as CheckBox).Tag.ToString();
            if (_listeTableFiltre.Contains(name))
                _listeTableFiltre.Remove(name);
        }

        /// <summary>
        /// One button both starts and stops a comparison; its label "Stop" marks a run in progress.
        /// The columns are resized on every click so they fit the current width.
        /// </summary>
        private void BuCompare_Click(object sender, RoutedEventArgs e)
        {
            ReorganiserColonnes();

            if (BuCompare.Content.ToString() == "Stop")
            {
                // Abort raises a ThreadAbortException inside Comparer, which its catch filter lets
                // through without a dialog. That also skips Comparer's own final UI reset, so this
                // branch restores the button and the busy animation itself.
                if (t1.ThreadState == System.Threading.ThreadState.Running)
                {
                    try
                    {
                        t1.Abort();
                    }
                    catch (Exception)
                    {
                    }
                }
                BuCompare.Content = "Compare";
                busyAnimationMain.Visibility = Visibility.Hidden;
            }
            else
            {
                if (ComboDb1.SelectedItem == null || ComboDb2.SelectedItem == null)
                {
                    MessageBox.Show("You must select 2 databases to compare");
                    return;
                }

                // Everything below runs on the UI thread before the worker starts, so the worker
                // reads only fields and never the checkboxes.
                BuCompare.Content = "Stop";
                _startDate = DateTime.Now.ToString();

                _ignoreCaseSensitive = CheckBoxCaseSensitive.IsChecked.Value;
                _ignoreBracket = CheckBoxBracket.IsChecked.Value;
                _checkComment = CheckBoxComment.IsChecked.Value;
                _isStrictMode = CheckBoxStrict.IsChecked.Value;
                _isErrorOnly = CheckBoxErrorOnly.IsChecked.Value;
                _so.NoCollation = CheckBoxCollation.IsChecked.Value;
                _isWhenExistsOnly = CheckBoxWhenExistsOnly.IsChecked.Value;

                _isApplicationRole = CBApplicationRole.IsChecked.Value;
                _isData = CBData.IsChecked.Value;
                _isDatabaseOption = CBDatabaseOption.IsChecked.Value;
                _isDatabaseRole = CBDatabaseRole.IsChecked.Value;
                _isFK = CBFK.IsChecked.Value;
                _isIndex = CBIndex.IsChecked.Value;
                _isInstanceConfig = CBInstanceConfig.IsChecked.Value;
                _isSchema = CBSchema.IsChecked.Value;
                _isSP = CBSP.IsChecked.Value;
                _isSynonym = CBSynonym.IsChecked.Value;
                _isTable = CBTable.IsChecked.Value;
                _isTrigger = CBTrigger.IsChecked.Value;
                _isUDF = CBUDF.IsChecked.Value;
                _isUser = CBUser.IsChecked.Value;
                _isUserDefinedAggregate = CBUserDefinedAggregate.IsChecked.Value;
                _isUserDefinedDataType = CBUserDefinedDataType.IsChecked.Value;
                _isUserDefinedTableType = CBUserDefinedTableType.IsChecked.Value;
                _isView = CBView.IsChecked.Value;
                _isJob = CBJob.IsChecked.Value;
                _isJobNotification = CBJobNotification.IsChecked.Value;
                _isJobSchedule = CBJobSchedule.IsChecked.Value;
                _isAgentAlert = CBAgentAlert.IsChecked.Value;
                _isAgentOperator = CBAgentOperator.IsChecked.Value;
                _isAgentProxies = CBAgentProxies.IsChecked.Value;
                _isLogin = CBLogin.IsChecked.Value;

                // Example: with Tables, Views and Jobs checked, _progTotal is 3, the bar maximum
                // is 4 and the value starts at 1, so the three AvancerProgBar calls fill it
                // exactly.
                _progTotal = 0;
                if (_isApplicationRole)
                    _progTotal++;
                if (_isData)
                    _progTotal++;
                if (_isDatabaseOption)
                    _progTotal++;
                if (_isDatabaseRole)
                    _progTotal++;
                if (_isFK)
                    _progTotal++;
                if (_isIndex)
                    _progTotal++;
                if (_isInstanceConfig)
                    _progTotal++;
                if (_isSchema)
                    _progTotal++;
                if (_isSP)
                    _progTotal++;
                if (_isSynonym)
                    _progTotal++;
                if (_isTable)
                    _progTotal++;
                if (_isTrigger)
                    _progTotal++;
                if (_isUDF)
                    _progTotal++;
                if (_isUser)
                    _progTotal++;
                if (_isUserDefinedAggregate)
                    _progTotal++;
                if (_isUserDefinedDataType)
                    _progTotal++;
                if (_isUserDefinedTableType)
                    _progTotal++;
                if (_isView)
                    _progTotal++;
                if (_isJob || _isJobNotification || _isJobSchedule)
                    _progTotal++;
                if (_isAgentAlert)
                    _progTotal++;
                if (_isAgentOperator)
                    _progTotal++;
                if (_isAgentProxies)
                    _progTotal++;
                if (_isLogin)
                    _progTotal++;

                MyProgBar.Maximum = _progTotal + 1;
                MyProgBar.Visibility = Visibility.Visible;

                // Lists and results from a previous run are emptied so names recorded then cannot
                // affect this run.
                _listeFonctionVerifie.Clear();
                _listeSPVerifie.Clear();
                _listeSynonymesVerifie.Clear();
                _listeTableVerifie.Clear();
                _listeVueVerifie.Clear();
                _listeUserDefinedAggregatesVerifie.Clear();
                _listeUserDefinedDataTypesVerifie.Clear();
                _listeUserDefinedTableTypesVerifie.Clear();
                _listeUserVerifie.Clear();
                _listeDatabaseRoleVerifie.Clear();
                _listeApplicationRoleVerifie.Clear();
                _listeSchemaVerifie.Clear();
                _listeFKVerifie.Clear();
                _listeTriggerVerifie.Clear();
                _listeIndexVerifie.Clear();
                _listeJobVerifie.Clear();
                _listeJobAlertVerifie.Clear();
                _listeJobOperatorVerifie.Clear();
                _listeJobProxiesVerifie.Clear();
                _listeLoginVerifie.Clear();
                TreeListViewResult.Items.Clear();

                // Both script collections of ScriptComparerBas start empty for each run.
                ScriptComparerBas.Script1 = new System.Collections.Specialized.StringCollection();
                ScriptComparerBas.Script2 = new System.Collections.Specialized.StringCollection();

                // Instances and database names are read again from the combos here, because the
                // database selection handlers apply their changes through the dispatcher and may
                // not have run yet.
                ComboBoxItem cbi = ComboServer1.SelectedItem as ComboBoxItem;
                monInstance1 = new K_Instance(int.Parse(cbi.Tag.ToString()));

                cbi = ComboServer2.SelectedItem as ComboBoxItem;
                monInstance2 = new K_Instance(int.Parse(cbi.Tag.ToString()));

                cbi = ComboDb1.SelectedItem as ComboBoxItem;
                _base1 = cbi.Tag.ToString();

                cbi = ComboDb2.SelectedItem as ComboBoxItem;
                _base2 = cbi.Tag.ToString();

                MyProgBar.Value = 1;

                // The thread is registered under _contentId before it starts, like the other
                // threads of this control.
                t1 = new Thread(Comparer);
                KankuruHelper.RegisterThread(t1, _contentId);
                t1.Start();
            }
        }

        /// <summary>
        /// Comparaison (thread t1) : pour chaque catégorie cochée, un titre, les objets de la base 1
        /// vérifiés dans la base 2, puis ceux qui n'existent que dans la base 2 ; un résumé à la fin.
        /// </summary>
        private void Comparer()
        {
            // Each section follows the same order: a title, then base-1 objects checked against
            // base 2, then base-2 objects passed through AfficherSiDifferent. The title must be
            // queued before its rows, because AfficherListe attaches each row to the newest title.
            // All UI work is queued with BeginInvoke at Normal priority, so it runs in call order.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => { busyAnimationMain.Visibility = Visibility.Visible; }));
            _nbDifference = 0;
            try
            {
                Server s1 = monInstance1.GetServer();
                Server s2 = monInstance2.GetServer();
                // Databases are looked up by name in each server's collection; sections for
                // logins, jobs, alerts, operators, proxies and instance configuration use the
                // servers directly.
                Database d1 = s1.Databases[_base1];
                Database d2 = s2.Databases[_base2];
                // Server-level sections are labelled "server / database" instead of just the
                // database name.
                string instance1 = s1.Name + " / " + _base1;
                string instance2 = s2.Name + " / " + _base2;

                if (_isTable)
                {
                    Titre("Tables", _base1, _base2);
                    foreach (Table t in d1.Tables)
                        if (!t.IsSystemObject) AfficherListe(CheckTable(t, d2));
                    foreach (Table t in d2.Tables)
                        AfficherSiDifferent(CheckTable2(t));
                    AvancerProgBar();
                }
                if (_isView)
                {
                    Titre("Views", _base1, _base2);
                    foreach (View v in d1.Views)
                        if (!v.IsSystemObject) AfficherListe(CheckVue(v, d2));
                    foreach (View v in d2.Views)
                        if (!v.IsSystemObject) AfficherSiDifferent(CheckVue2(v));
                    AvancerProgBar();
                }
                if (_isSP)
                {
                    Titre("Stored Procedures", _base1, _base2);
                    foreach (StoredProcedure sp in d1.StoredProcedures)
                        if (!sp.IsSystemObject) AfficherListe(CheckSP(sp, d2));
                    foreach (StoredProcedure sp in d2.StoredProcedures)
                        if (!sp.IsSystemObject) AfficherSiDifferent(CheckSP2(sp));
                    AvancerProgBar();
                }
                if (_isUDF)
                {
                    Titre("Functions", _base1, _base2);
                    foreach (UserDefinedFunction f in d1.UserDefinedFunctions)
                        if (!f.IsSystemObject) AfficherListe(CheckFonction(f, d2));
                    foreach (UserDefinedFunction f in d2.UserDefinedFunctions)
                        if (!f.IsSystemObject) AfficherSiDifferent(CheckFonction2(f));
                    AvancerProgBar();
                }
                if (_isSynonym)
                {
                    Titre("Synonyms", _base1, _base2);
                    // Synonyms, user-defined types and user-defined aggregates are matched in base
                    // 2 by name and schema; users and logins are matched by name only.
                    foreach (Synonym sy in d1.Synonyms)
                        AfficherListe(CheckObjet(sy, d2.Synonyms[sy.Name, sy.Schema], _listeSynonymesVerifie, "Synonym", "database"));
                    foreach (Synonym sy in d2.Synonyms)
                        AfficherSiDifferent(CheckObjet2(sy, _listeSynonymesVerifie, "Synonym", "database"));
                    AvancerProgBar();
                }
                if (_isDatabaseRole)
                {
                    Titre("Database Roles", _base1, _base2);
                    foreach (DatabaseRole r in d1.Roles)
                        AfficherListe(CheckDatabaseRole(r, d2));
                    foreach (DatabaseRole r in d2.Roles)
                        AfficherSiDifferent(CheckDatabaseRole2(r));
                    AvancerProgBar();
                }
                if (_isApplicationRole)
                {
                    Titre("Application Roles", _base1, _base2);
                    foreach (ApplicationRole r in d1.ApplicationRoles)
                        AfficherListe(CheckApplicationRole(r, d2));
                    foreach (ApplicationRole r in d2.ApplicationRoles)
                        AfficherSiDifferent(CheckApplicationRole2(r));
                    AvancerProgBar();
                }
                if (_isUser)
                {
                    Titre("Users", _base1, _base2);
                    foreach (User u in d1.Users)
                        if (!u.IsSystemObject) AfficherListe(CheckObjet(u, d2.Users[u.Name], _listeUserVerifie, "User", "database"));
                    foreach (User u in d2.Users)
                        if (!u.IsSystemObject) AfficherSiDifferent(CheckObjet2(u, _listeUserVerifie, "User", "database"));
                    AvancerProgBar();
                }
                if (_isSchema)
                {
                    Titre("Schemas", _base1, _base2);
                    foreach (Schema sc in d1.Schemas)
                        AfficherListe(CheckSchema(sc, d2));
                    foreach (Schema sc in d2.Schemas)
                        AfficherSiDifferent(CheckSchema2(sc));
                    AvancerProgBar();
                }
                if (_isFK)
                {
                    Titre("Foreign Keys", _base1, _base2);
                    // Foreign keys, triggers and indexes are taken table by table, and triggers
                    // also view by view. Each check receives the owning table or view.
                    foreach (Table t in d1.Tables)
                        if (!t.IsSystemObject)
                            foreach (ForeignKey fk in t.ForeignKeys) AfficherListe(CheckFK(t, fk, d2));
                    foreach (Table t in d2.Tables)
                        foreach (ForeignKey fk in t.ForeignKeys) AfficherSiDifferent(CheckFK2(t, fk));
                    AvancerProgBar();
                }
                if (_isTrigger)
                {
                    Titre("Triggers", _base1, _base2);
                    foreach (Table t in d1.Tables)
                        if (!t.IsSystemObject)
                            foreach (Microsoft.SqlServer.Management.Smo.Trigger tr in t.Triggers) AfficherListe(CheckTrigger(t, tr, d2));
                    foreach (View v in d1.Views)
                        if (!v.IsSystemObject)
                            foreach (Microsoft.SqlServer.Management.Smo.Trigger tr in v.Triggers) AfficherListe(CheckTriggerVue(v, tr, d2));
                    foreach (Table t in d2.Tables)
                        foreach (Microsoft.SqlServer.Management.Smo.Trigger tr in t.Triggers) AfficherSiDifferent(CheckTrigger2(t, tr));
                    foreach (View v in d2.Views)
                        if (!v.IsSystemObject)
                            foreach (Microsoft.SqlServer.Management.Smo.Trigger tr in v.Triggers) AfficherSiDifferent(CheckTriggerVue2(v, tr));
                    AvancerProgBar();
                }
                if (_isIndex)
                {
                    Titre("Indexes", _base1, _base2);
                    foreach (Table t in d1.Tables)
                        if (!t.IsSystemObject)
                            foreach (Index i in t.Indexes) AfficherListe(CheckIndex(t, i, d2));
                    foreach (Table t in d2.Tables)
                        if (!t.IsSystemObject)
                            foreach (Index i in t.Indexes) AfficherSiDifferent(CheckIndex2(t, i));
                    AvancerProgBar();
                }
                if (_isUserDefinedDataType)
                {
                    Titre("User-Defined Data Types", _base1, _base2);
                    foreach (UserDefinedDataType ut in d1.UserDefinedDataTypes)
                        AfficherListe(CheckObjet(ut, d2.UserDefinedDataTypes[ut.Name, ut.Schema], _listeUserDefinedDataTypesVerifie, "User-Defined Data Type", "database"));
                    foreach (UserDefinedDataType ut in d2.UserDefinedDataTypes)
                        AfficherSiDifferent(CheckObjet2(ut, _listeUserDefinedDataTypesVerifie, "User-Defined Data Type", "database"));
                    AvancerProgBar();
                }
                if (_isUserDefinedTableType)
                {
                    Titre("User-Defined Table Types", _base1, _base2);
                    foreach (UserDefinedTableType tt in d1.UserDefinedTableTypes)
                        AfficherListe(CheckObjet(tt, d2.UserDefinedTableTypes[tt.Name, tt.Schema], _listeUserDefinedTableTypesVerifie, "User-Defined Table Type", "database"));
                    foreach (UserDefinedTableType tt in d2.UserDefinedTableTypes)
                        AfficherSiDifferent(CheckObjet2(tt, _listeUserDefinedTableTypesVerifie, "User-Defined Table Type", "database"));
                    AvancerProgBar();
                }
                if (_isUserDefinedAggregate)
                {
                    Titre("User-Defined Aggregates", _base1, _base2);
                    foreach (UserDefinedAggregate ua in d1.UserDefinedAggregates)
                        AfficherListe(CheckObjet(ua, d2.UserDefinedAggregates[ua.Name, ua.Schema], _listeUserDefinedAggregatesVerifie, "User-Defined Aggregate", "database"));
                    foreach (UserDefinedAggregate ua in d2.UserDefinedAggregates)
                        AfficherSiDifferent(CheckObjet2(ua, _listeUserDefinedAggregatesVerifie, "User-Defined Aggregate", "database"));
                    AvancerProgBar();
                }
                // Data is compared in one direction only: base-1 tables that pass the filter, with
                // no base-2 pass.
                if (_isData)
                {
                    // seulement les tables de la base 1 cochées dans le filtre
                    Titre("Data", _base1, _base2);
                    foreach (Table t in d1.Tables)
                        if (!t.IsSystemObject && _listeTableFiltre.Contains(t.Schema + "." + t.Name))
                            AfficherListe(CheckData(d1, t, d2));
                    AvancerProgBar();
                }
                if (_isDatabaseOption)
                {
                    Titre("Database Options", _base1, _base2);
                    // Database options and instance configuration are listed only from side 1,
                    // each property looked up on side 2.
                    foreach (Property p in d1.DatabaseOptions.Properties)
                        AfficherListe(CheckDatabaseOption(p, d2));
                    AvancerProgBar();
                }
                if (_isInstanceConfig)
                {
                    Titre("Instance Configuration", instance1, instance2);
                    foreach (ConfigProperty cp in s1.Configuration.Properties)
                        AfficherListe(CheckInstance(cp, s2));
                    AvancerProgBar();
                }
                if (_isLogin)
                {
                    Titre("Logins", instance1, instance2);
                    foreach (Login l in s1.Logins)
                        AfficherListe(CheckObjet(l, s2.Logins[l.Name], _listeLoginVerifie, "Login", "server"));
                    foreach (Login l in s2.Logins)
                        AfficherSiDifferent(CheckObjet2(l, _listeLoginVerifie, "Login", "server"));
                    AvancerProgBar();
                }
                // One section serves all three job flags, matching the single progress step
                // counted in BuCompare_Click.
                if (_isJob || _isJobNotification || _isJobSchedule)
                {
                    Titre("Jobs", instance1, instance2);
                    foreach (Job j in s1.JobServer.Jobs)
                        AfficherListe(CheckJob(j, s2));
                    foreach (Job j in s2.JobServer.Jobs)
                        AfficherSiDifferent(CheckJob2(j));
                    AvancerProgBar();
                }
                if (_isAgentAlert)
                {
                    Titre("Alerts", instance1, instance2);
                    foreach (Alert a in s1.JobServer.Alerts)
                        AfficherListe(CheckJobAlert(a, s2));
                    foreach (Alert a in s2.JobServer.Alerts)
                        AfficherSiDifferent(CheckJobAlert2(a));
                    AvancerProgBar();
                }
                if (_isAgentOperator)
                {
                    Titre("Operators", instance1, instance2);
                    foreach (Operator o in s1.JobServer.Operators)
                        AfficherListe(CheckJobOperator(o, s2));
                    foreach (Operator o in s2.JobServer.Operators)
                        AfficherSiDifferent(CheckJobOperator2(o));
                    AvancerProgBar();
                }
                if (_isAgentProxies)
                {
                    Titre("Proxies", instance1, instance2);
                    foreach (ProxyAccount pa in s1.JobServer.ProxyAccounts)
                        AfficherListe(CheckJobProxy(pa, s2));
                    foreach (ProxyAccount pa in s2.JobServer.ProxyAccounts)
                        AfficherSiDifferent(CheckJobProxy2(pa));
                    AvancerProgBar();
                }

                // Both connections are closed once every section has been queued.
                s1.ConnectionContext.Disconnect();
                s2.ConnectionContext.Disconnect();

                // _nbDifference est compté sur le thread UI : le résumé y est lu après les lignes en attente
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() => Titre("Comparison started " + _startDate + ", ended " + DateTime.Now + " : " + _nbDifference + " difference(s)", _base1, _base2)));
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                // Any error ends the run with a dialog. ThreadAbortException is excluded by the
                // filter, so a Stop does not show one.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() => new ExceptionBox(ex, false).ShowDialog()));
            }
            // Restores the button, hides the progress bar and stops the busy animation once the
            // run ends.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    BuCompare.Content = "Compare";
                    MyProgBar.Visibility = Visibility.Hidden;
                    busyAnimationMain.Visibility = Visibility.Hidden;
                }));
        }

        /// <summary>
        /// A title is an ObjetCompare with IsTitre set: the category goes in MessageErreur and the
        /// side labels in Objet1 and Objet2.
        /// </summary>
        private void Titre(string categorie, string objet1, string objet2)
        {
            AfficherListe(new ObjetCompare { IsTitre = true, MessageErreur = categorie, Objet1 = objet1, Objet2 = objet2 });
        }

        // Les vérifications "2" rendent null pour un objet déjà vu dans la base 1
        private void AfficherSiDifferent(ObjetCompare oc)
        {
            // Drops null results and passes every other result to AfficherListe.
            if (oc != null) AfficherListe(oc);
        }

        /// <summary>
        /// Filters on the calling thread, then builds tree nodes on the UI thread. With error-only
        /// on, a row that has an exception but no difference is dropped here and never counted.
        /// </summary>
        private void AfficherListe(ObjetCompare oc)
        {
            if (_isWhenExistsOnly && oc.IsExists)
                return;
            if (!_isErrorOnly || oc.IsTitre || oc.HasDifference)
            {
                // Passage via le UI Thread
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            // A new title collapses every earlier node and is inserted at index 0,
                            // so the latest category, and finally the summary, appears at the top.
                            if (oc.IsTitre) // Création d'un élément
                            {
                                foreach (var item in TreeListViewResult.Items)
                                {
                                    ((TreeViewItem)item).IsExpanded = false;
                                }
                                TreeViewItem tviTitre = new TreeViewItem();
                                tviTitre.Header = oc;
                                tviTitre.IsExpanded = true;
                                tviTitre.FontWeight = System.Windows.FontWeights.Bold;
                                TreeListViewResult.Items.Insert(0, tviTitre);
                            }
                            else // Ajout au précédent
                            {
                                // Items[0] is always the most recently inserted title, because
                                // titles are the only items added at the top level.
                                TreeViewItem tviTitre = TreeListViewResult.Items[0] as TreeViewItem;
                                TreeViewItem tviDetail = new TreeViewItem();
                                tviDetail.Header = oc;
                                tviDetail.FontWeight = System.Windows.FontWeights.Normal;
                                // Any row with a difference or an exception turns its category
                                // title red and is counted in _nbDifference, on the UI thread.
                                if (oc.HasDifference || oc.HasException)
                                {
                                    tviTitre.Foreground = System.Windows.Media.Brushes.Red;
                                    _nbDifference++;
                                }
                                tviTitre.Items.Add(tviDetail);
                            }
                        }));
            }
        }

        /// <summary>
        /// Posted like the result rows, so the bar moves only after the section's rows already
        /// queued have been handled.
        /// </summary>
        private void AvancerProgBar()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        MyProgBar.Value++;
                    }));
        }
    }
}
