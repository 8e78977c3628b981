/*
 * Builds and drives a WPF server-explorer tree of groups, servers, instances and databases, and
 * below each database its tables, views and stored procedures, with columns and indexes under each
 * table. The constructor builds the top levels from the group, server and instance lists. Every
 * folder below an instance starts empty and is filled on first selection by a worker thread, which
 * posts each node and then a counted folder header back through the Dispatcher. Each selection
 * first rewrites the shared MyContext by walking up from the chosen node, then picks a context
 * menu from treeView1's resources by the node's Tag string. Menu handlers read either the selected
 * node or MyContext, so they rely on the selection having already run ChangerContexte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorriNix.controles;
using DalbelorLL = KankuruLL;
using DalbelorHelper = NorriNix.KankuruHelper;
using System.Threading;
using Xceed.Wpf.AvalonDock.Layout;

namespace NorriNix
{
    /// <summary>
    /// Logique d'interaction pour TreeviewServeur.xaml
    /// </summary>
    public partial class TreeviewServeur : UserControl
    {
        /// <summary>
        /// Backing value for Filter. The getter overwrites it from the search box on every read, so
        /// it only mirrors TxtSearchServer.Text and holds no state of its own.
        /// </summary>
        string _filter;
        /// <summary>
        /// Reads and writes the server search box text. Setting it only changes
        /// TxtSearchServer.Text and does not run SearchServer; the filter is applied on a key up in
        /// the box or by calling SearchServer directly.
        /// </summary>
        public string Filter
        {
            get
            {
                _filter = TxtSearchServer.Text;
                return _filter; 
            }
            set
            {
                _filter = value;
                TxtSearchServer.Text = _filter;
            }
        }

        /// <summary>
        /// Folder node most recently handed to one of the Charger* loaders. Each loader sets it and
        /// then uses it only to expand that folder; the worker thread gets its own captured
        /// reference to the folder.
        /// </summary>
        TreeViewItem itemCollection;
        /// <summary>
        /// Last instance, database and table objects built by the loaders. The threads receive
        /// local copies captured before they start, so a later selection that overwrites these
        /// fields does not change a load that is already running.
        /// </summary>
        DalbelorLL.K_Instance instance;
        DalbelorLL.K_DataBase db;
        DalbelorLL.K_Table table;

        /// <summary>
        /// Icons are decoded once per control and shared by every node header. Server and instance
        /// nodes both use the server resource. Databases with extra information use the databasePB
        /// icon, and primary-key indexes use the primaryKey icon.
        /// </summary>
        System.Windows.Media.Imaging.BitmapSource bitmapSourceServer = DalbelorHelper.loadBitmap(Properties.Resources.server);
        System.Windows.Media.Imaging.BitmapSource bitmapSourceInstance = DalbelorHelper.loadBitmap(Properties.Resources.server);
        System.Windows.Media.Imaging.BitmapSource bitmapSourceFolder = DalbelorHelper.loadBitmap(Properties.Resources.folder);
        System.Windows.Media.Imaging.BitmapSource bitmapSourceDatabase = DalbelorHelper.loadBitmap(Properties.Resources.database);
        System.Windows.Media.Imaging.BitmapSource bitmapSourceDatabasePb = DalbelorHelper.loadBitmap(Properties.Resources.databasePB);
        System.Windows.Media.Imaging.BitmapSource bitmapSourceTable = DalbelorHelper.loadBitmap(Properties.Resources.table);
        System.Windows.Media.Imaging.BitmapSource bitmapSourceView = DalbelorHelper.loadBitmap(Properties.Resources.view);
        System.Windows.Media.Imaging.BitmapSource bitmapSourceColumn = DalbelorHelper.loadBitmap(Properties.Resources.columns);
        System.Windows.Media.Imaging.BitmapSource bitmapSourceIndex = DalbelorHelper.loadBitmap(Properties.Resources.index);
        System.Windows.Media.Imaging.BitmapSource bitmapSourcePk = DalbelorHelper.loadBitmap(Properties.Resources.primaryKey);

        /// <summary>
        /// InitializeComponent must run first because ChargerTreeView fills treeView1. The group,
        /// server and instance queries run synchronously here, on the UI thread, while the control
        /// is being constructed.
        /// </summary>
        public TreeviewServeur()
        {
            InitializeComponent();
            ChargerTreeView();
        }

        /// <summary>
        /// Builds four levels: group, server, an "Instances" folder, and instance, each instance
        /// getting an empty "Databases" folder. A failure to list groups or servers shows an
        /// ExceptionBox and returns, leaving any nodes already added in place.
        /// </summary>
        private void ChargerTreeView()
        {
            // Shared by the group query and every server query. An empty string means success; any
            // other text aborts the whole build.
            string msgErreurLoadingTvForce = string.Empty;
            Exception dbErreur = null;

            // initialisation de la liste des groupes
            var listGroupe = DalbelorLL.ToolBox.ListeDesGroupes(out msgErreurLoadingTvForce);
            
                #region Error loading Treeview
            if (msgErreurLoadingTvForce != string.Empty)
            {
                ExceptionBox eb = new ExceptionBox(new Exception("Server Explorer Error - Unable to load groups : " + Environment.NewLine + msgErreurLoadingTvForce), true);
                eb.ShowDialog();
                return;
            }
            #endregion

            // Puts id 0 at the front, so the default group is always the first node, ahead of the
            // ids returned by ListeDesGroupes. DeleteGroup and miGroup_Update_Click refuse to act
            // on this Uid.
            listGroupe.Insert(0, 0);
            // insertion de l'item
            foreach (int idGroupe in listGroupe)
            {
                // The group's Couleur text is turned into a brush by WPF's BrushConverter, which
                // accepts colour names or hex text such as "#FF0000". A value it cannot parse
                // throws, and nothing in this method catches it.
                DalbelorLL.K_Groupe groupe = new DalbelorLL.K_Groupe(idGroupe);

                TreeViewItem item0 = new TreeViewItem();
                Brush brushgroupe = (Brush)new BrushConverter().ConvertFromString(groupe.Couleur);

                // initialisation de la liste des serveurs
                List<int> lstServeur = groupe.ListeDesServeurs(out msgErreurLoadingTvForce);
                #region Error loading Treeview
                if (msgErreurLoadingTvForce != string.Empty)
                {
                    ExceptionBox eb = new ExceptionBox(new Exception("Server Explorer Error - Unable to load Servers : " + Environment.NewLine + msgErreurLoadingTvForce), true);
                    eb.ShowDialog();
                    return;
                }
                #endregion
                // The header shows the name and server count, e.g. a group "Prod" with 3 servers
                // shows "Prod (3)". Uid keeps the numeric id, which delete, update and dashboard
                // use to rebuild K_Groupe. ToolTip keeps the bare name, used by the handlers that
                // look groups up by name.
                item0.Header = K_TreeViewItemHeader.Creer(String.Format("{0} ({1})", groupe.Name, lstServeur.Count), brushgroupe, "");
                item0.Tag = "Groupe";
                item0.Uid = groupe.Id.ToString();
                item0.ToolTip = groupe.Name;
                item0.IsExpanded = true;
                treeView1.Items.Add(item0);

                // Each server's instance query reports failure through dbErreur rather than
                // through the message string used for groups and servers.
                foreach (int idServeur in lstServeur)
                {
                    DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(idServeur);

                    // initialisation de la liste des instances
                    List<int> lstInstance = serveur.ListeDesInstance(out dbErreur);

                    TreeViewItem item1 = new TreeViewItem();
                    // The header appends the instance count, e.g. "SRV1 (2)", so every handler
                    // that rebuilds K_Serveur reads the bare name from ToolTip instead of the
                    // header.
                    item1.Header = K_TreeViewItemHeader.Creer(String.Format("{0} ({1})", serveur.Name, lstInstance.Count), bitmapSourceServer, "");
                    item1.ToolTip = serveur.Name;
                    item1.FontWeight = FontWeights.Bold;
                    item1.Tag = "Serveur";
                    item0.Items.Add(item1);

                    // Each server gets exactly one "Instances" folder as its first child.
                    // ChangerContexte and miServer_OpenSSMS reach the instances through Items[0]
                    // and depend on this.
                    TreeViewItem item = new TreeViewItem();
                    item.Header = K_TreeViewItemHeader.Creer("SQL Instances", bitmapSourceFolder, "");
                    item.Tag = "Instances";
                    item.FontWeight = FontWeights.Normal;
                    item1.Items.Add(item);

                    #region Error loading databases
                    dbErreur = null;
                    if (dbErreur != null)
                    {
                        ExceptionBox eb = new ExceptionBox(dbErreur, false);
                        eb.ShowDialog();
                        return;
                    }
                    #endregion

                    // The instance header is the bare instance name. Later code passes that header
                    // text straight to K_Instance and MyContext as the instance name, so nothing
                    // may be appended to it.
                    foreach (int idInstance in lstInstance)
                    {
                        DalbelorLL.K_Instance instance = new DalbelorLL.K_Instance(idInstance);
                        // insertion de l'item
                        TreeViewItem item2 = new TreeViewItem();
                        item2.Header = K_TreeViewItemHeader.Creer(instance.Name, bitmapSourceInstance, "");
                        item2.Tag = "Instance";
                        item2.FontWeight = FontWeights.Bold;
                        item.Items.Add(item2);

                        // The "Databases" folder is created empty. ChargerListeDatabase fills it
                        // the first time it is selected.
                        TreeViewItem item3 = new TreeViewItem();
                        item3.Header = K_TreeViewItemHeader.Creer("Databases", bitmapSourceFolder, "");
                        item3.Tag = "Databases";
                        item3.FontWeight = FontWeights.Normal;
                        item2.Items.Add(item3);
                    }
                }
            }
        }

        /// <summary>
        /// Runs ChangerContexte before choosing the menu or starting a load, so menu handlers and
        /// the status bar see the new node's path. The folder tags ("Databases", "Tables",
        /// "Colonnes", "Indexs", "Vues", "SPs") trigger a loader, and each loader returns at once
        /// if the folder already has children.
        /// </summary>
        private void treeView1_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem itemSelectionne = (TreeViewItem)treeView1.SelectedItem;
            // SelectedItem can be null, for example after the tree's items are cleared by
            // ActualiserTreeview.
            if (itemSelectionne == null)
                return;
            if (itemSelectionne.Tag == null)
                return;
            ChangerContexte(itemSelectionne);
            string tag = itemSelectionne.Tag.ToString();
            switch (tag)
            {
                case "Groupe":
                    // Context menus are looked up in treeView1.Resources by a key equal to the
                    // tag. A key that is not there yields null, which simply removes the menu.
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["Groupe"];
                    break;
                case "Serveur":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["Serveur"];
                    break;
                // Folder and leaf tags without actions ("Instances", "Databases", "Colonnes",
                // "Indexs", "Colonne", "Index") clear the menu, so a menu from the previous node
                // cannot stay attached.
                case "Instances":
                    treeView1.ContextMenu = null;
                    break;
                case "Instance":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["Instance"];
                    break;
                case "Databases":
                    treeView1.ContextMenu = null;
                    ChargerListeDatabase(itemSelectionne);
                    break;
                case "Database":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["Database"];
                    break;
                case "Tables":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["Tables"];
                    ChargerListeTables(itemSelectionne);
                    break;
                case "Table":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["Table"];
                    break;
                case "Colonnes":
                    treeView1.ContextMenu = null;
                    ChargerListeColonnes(itemSelectionne);
                    break;
                case "Indexs":
                    treeView1.ContextMenu = null;
                    ChargerListeIndexs(itemSelectionne);
                    break;
                case "Colonne":
                    treeView1.ContextMenu = null;
                    break;
                case "Index":
                    treeView1.ContextMenu = null;
                    break;
                case "Vues":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["Vues"];
                    ChargerListeVues(itemSelectionne);
                    break;
                case "Vue":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["Vue"];
                    break;
                case "SPs":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["SPs"];
                    ChargerListeSP(itemSelectionne);
                    break;
                case "SP":
                    treeView1.ContextMenu = (ContextMenu)treeView1.Resources["SP"];
                    break;
                // Any other tag leaves the current ContextMenu unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Walks up from the selected node to its group and passes a nine-slot path to
        /// MyContext.Set, in this order: group Uid, server name, instance, database, table, view,
        /// column, index and stored procedure. Slots that are not on the node's path are "". It
        /// then refreshes the status bar from the new context.
        /// </summary>
        private void ChangerContexte(TreeViewItem itemSelectionne)
        {
            // Starts as a throwaway node. Each case replaces it with the group node whose Uid
            // fills the first slot. A tag with no case leaves MyContext unchanged, and the status
            // bar is then redrawn from the old context.
            TreeViewItem item = new TreeViewItem();
            K_TreeViewItem kitem;
            K_TreeViewItem kParentItem;
            K_TreeViewItem kInstanceItem;
            K_TreeViewItem kColonnesItem;
            K_TreeViewItem kTablesItem;
            K_TreeViewItem TableItem;
            K_TreeViewItem colonneItem;
            K_TreeViewItem indexItem;
            K_TreeViewItem VuesItem;
            K_TreeViewItem VueItem;
            K_TreeViewItem SPsItem;
            K_TreeViewItem SPItem;
            switch (itemSelectionne.Tag.ToString())
            {
                case "Groupe":
                    item = itemSelectionne;
                    MyContext.Set(item.Uid, "", "", "", "", "", "", "","");
                    break;
                case "Serveur":
                    // Server node: its parent is the group, and Items[0] is its "Instances"
                    // folder. With exactly one instance, that instance goes into the context so
                    // instance-level actions work straight from the server. With zero or several
                    // instances (e.g. A and B), the instance slot stays "".
                    kitem = new K_TreeViewItem(itemSelectionne);
                    item = kitem.GetParent();
                    kParentItem = new K_TreeViewItem(kitem.TVItem.Items[0] as TreeViewItem);
                    if (kParentItem.TVItem.Items.Count == 1)
                    {
                        kInstanceItem = new K_TreeViewItem(kParentItem.TVItem.Items[0] as TreeViewItem);
                        MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(), kInstanceItem.HeaderText, "", "", "", "","","");
                    }
                    else
                        MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(), "", "", "", "", "", "","");
                    break;
                case "Instances":
                    // "Instances" folder: its parent is the server and the server's parent is the
                    // group. The single-instance rule is the same as for a server node.
                    kParentItem = new K_TreeViewItem(itemSelectionne);
                    kitem = kParentItem.GetKParent();
                    item = kitem.GetParent();
                    if (kParentItem.TVItem.Items.Count == 1)
                    {
                        kInstanceItem = new K_TreeViewItem(kParentItem.TVItem.Items[0] as TreeViewItem);
                        MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(), kInstanceItem.HeaderText, "", "", "", "", "","");
                    }
                    else
                        MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(), "", "", "", "", "", "","");
                    break;
                case "Instance":
                    // Instance node: its grandparent, skipping the "Instances" folder, is the
                    // server.
                    kInstanceItem = new K_TreeViewItem(itemSelectionne);
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(), kInstanceItem.HeaderText, "", "", "", "", "","");
                    break;
                case "Databases":
                    // "Databases" folder: its parent is the instance node.
                    K_TreeViewItem kDatabasesItem = new K_TreeViewItem(itemSelectionne);
                    kInstanceItem = kDatabasesItem.GetKParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(), kInstanceItem.HeaderText, "", "", "", "", "","");
                    break;
                case "Database":
                    // Each named object sits under a folder, so going up one named level is a
                    // grandparent hop. Database → instance → server takes two GetKGrandParent
                    // calls.
                    K_TreeViewItem kDatabaseItem = new K_TreeViewItem(itemSelectionne);
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                    kInstanceItem.HeaderText, kDatabaseItem.HeaderText, "", "", "", "","");
                    break;
                case "Tables":
                    // "Tables" folder: its parent is the database, then two grandparent hops lead
                    // to the server.
                    kTablesItem = new K_TreeViewItem(itemSelectionne);
                    kDatabaseItem = kTablesItem.GetKParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                        kInstanceItem.HeaderText, kDatabaseItem.HeaderText, "", "", "", "","");
                    break;
                case "Table":
                    // The table header is "schema.name", and that combined text fills the table
                    // slot; MyContext.GetTable later returns it to the table handlers.
                    TableItem = new K_TreeViewItem(itemSelectionne);
                    kDatabaseItem = TableItem.GetKGrandParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                    kInstanceItem.HeaderText, kDatabaseItem.HeaderText, TableItem.HeaderText,
                    "", "", "","");
                    break;
                case "Colonnes":
                    // "Colonnes" and "Indexs" folders hang directly under a table, so their parent
                    // is the table node and only the table slot is filled below the database.
                    kColonnesItem = new K_TreeViewItem(itemSelectionne);
                    TableItem = kColonnesItem.GetKParent();
                    kDatabaseItem = TableItem.GetKGrandParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                    kInstanceItem.HeaderText, kDatabaseItem.HeaderText, TableItem.HeaderText,
                    "", "", "","");
                    break;
                case "Indexs":
                    indexItem = new K_TreeViewItem(itemSelectionne);
                    TableItem = indexItem.GetKParent();
                    kDatabaseItem = TableItem.GetKGrandParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                    kInstanceItem.HeaderText, kDatabaseItem.HeaderText, TableItem.HeaderText,
                    "", "", "", "");
                    break;
                case "Colonne":
                    // Column node: its grandparent is the table. The seventh slot receives the
                    // header text, which is the column name immediately followed by its type text,
                    // as built by ChargerColonneTree.
                    colonneItem = new K_TreeViewItem(itemSelectionne);
                    TableItem = colonneItem.GetKGrandParent();
                    kDatabaseItem = TableItem.GetKGrandParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(), kInstanceItem.HeaderText,
                    kDatabaseItem.HeaderText, TableItem.HeaderText, "", colonneItem.HeaderText, "", "");
                    break;
                case "Index":
                    // Index node: its header text fills the eighth slot.
                    indexItem = new K_TreeViewItem(itemSelectionne);
                    TableItem = indexItem.GetKGrandParent();
                    kDatabaseItem = TableItem.GetKGrandParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(), kInstanceItem.HeaderText,
                        kDatabaseItem.HeaderText, TableItem.HeaderText, "", "", indexItem.HeaderText, "");
                    break;
                case "Vues":
                    // "Vues" folder: its parent is the database, and the table and view slots stay
                    // empty.
                    VuesItem = new K_TreeViewItem(itemSelectionne);
                    kDatabaseItem = VuesItem.GetKParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                    kInstanceItem.HeaderText, kDatabaseItem.HeaderText, "", "", "", "","");
                    break;
                case "Vue":
                    // View node: its header "schema.name" fills the sixth slot, which
                    // miView_ScriptCreate_Click reads through MyContext.GetView.
                    VueItem = new K_TreeViewItem(itemSelectionne);
                    kDatabaseItem = VueItem.GetKGrandParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                    kInstanceItem.HeaderText, kDatabaseItem.HeaderText, "", VueItem.HeaderText, "", "","");
                    break;
                case "SPs":
                    // "SPs" folder: same walk as "Vues".
                    SPsItem = new K_TreeViewItem(itemSelectionne);
                    kDatabaseItem = SPsItem.GetKParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                    kInstanceItem.HeaderText, kDatabaseItem.HeaderText, "", "", "", "","");
                    break;
                case "SP":
                    // Stored procedure node: its header fills the ninth and last slot, read by
                    // miSP_ScriptCreate_Click through MyContext.GetSP.
                    SPItem = new K_TreeViewItem(itemSelectionne);
                    kDatabaseItem = SPItem.GetKGrandParent();
                    kInstanceItem = kDatabaseItem.GetKGrandParent();
                    kitem = kInstanceItem.GetKGrandParent();
                    item = kitem.GetParent();
                    MyContext.Set(item.Uid, kitem.TVItem.ToolTip.ToString(),
                    kInstanceItem.HeaderText, kDatabaseItem.HeaderText, "", "", "", "",SPItem.HeaderText);
                    break;
                default:
                    break;
            }

            // Application du nom de l'instance sur le statusStrip
            StatusBarItem status = (StatusBarItem)((MainWindow)Application.Current.Windows[0]).FindName("StatusContexte");
            // Shows the most specific of database, instance and server, joined by backslashes;
            // e.g. server "SRV1", instance "INST1", database "Ventes" gives "SRV1\INST1\Ventes".
            // When all three are empty, as for a group node, the content keeps its previous text.
            // The status item is found by name on Application.Current.Windows[0] cast to
            // MainWindow, so this expects the main window to be the application's first window.
            if (MyContext.GetDatabase() != string.Empty)
                status.Content = MyContext.GetServer() + "\\" + MyContext.GetInstance() + "\\" + MyContext.GetDatabase();
            else if (MyContext.GetInstance() != String.Empty)
                status.Content = MyContext.GetServer() + "\\" + MyContext.GetInstance();
            else if (MyContext.GetServer() != string.Empty)
                status.Content = MyContext.GetServer();
        }

        /// <summary>
        /// Receives the "Databases" folder node, despite the parameter name. A folder that already
        /// has children is not reloaded. An empty result leaves the folder empty, so selecting it
        /// again runs the query again.
        /// </summary>
        private void ChargerListeDatabase(TreeViewItem itemInstance)
        {
            if (itemInstance.Items.Count > 0)
                return;
            itemInstance.Items.Clear();
            K_TreeViewItem kinstanceItem = new K_TreeViewItem(itemInstance);
            K_TreeViewItem kDatabasesItem = kinstanceItem.GetKParent();
            // The folder's parent is the instance node, and that node's grandparent is the server
            // node. The server is found by its ToolTip name, and the instance by its header name
            // plus the server's Id.
            DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(kDatabasesItem.GetKGrandParent().TVItem.ToolTip.ToString());
            DalbelorLL.K_Instance instance = new DalbelorLL.K_Instance(kDatabasesItem.HeaderText, serveur.Id);
            this.instance = instance;
            // The worker and its queued callbacks are handed this instance and this folder, so a
            // second folder selected while this one loads keeps its own children and count.
            this.itemCollection = itemInstance;
            // The try covers only creating, registering and starting the thread. Failures during
            // the query itself happen on the worker and are reported from there.
            try
            {
                Thread t = new Thread(() => ChargerListeDatabaseAsync(instance, itemInstance));
                // Every loader in this control registers its thread with DalbelorHelper under the
                // same "treeviewserver" name.
                DalbelorHelper.RegisterThread(t, "treeviewserver");
                t.Start();
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
            // Expands the folder right away, so child nodes become visible as the posted calls add
            // them.
            this.itemCollection.IsExpanded = true;
        }
        /// <summary>
        /// Runs on the worker thread, and every UI change is posted with Dispatcher.BeginInvoke.
        /// The Dispatcher runs same-priority items in the order posted: busy animation on, an
        /// optional error dialog, one node per database, then the counted header with the animation
        /// off. A query error does not stop the method; if a list still came back, its databases
        /// are still added.
        /// </summary>
        private void ChargerListeDatabaseAsync(DalbelorLL.K_Instance instance, TreeViewItem itemCollection)
        {
            // affichage de l'animation en attendant le résultat
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            List<DalbelorLL.K_DataBase> listeDb = null;
            Exception _ex = null;
            // Blocks only the worker thread. The error comes back through _ex rather than as a
            // thrown exception.
            listeDb = instance.GetListeDatabase(out _ex);
            // Only the dialog is posted here. If listeDb is null the loop is skipped, and the
            // final post just hides the animation without changing the header.
            if (_ex != null)
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        ExceptionBox eb = new ExceptionBox(_ex, false);
                        eb.ShowDialog();
                        busyAnimation.Visibility = Visibility.Hidden;
                    }));
            object lockObject = new object();
            // au cas ou on ne peut pas se connecter à l'instance ou autre
            lock (lockObject)
            {
                if (listeDb != null)
                {
                    try
                    {
                        
                        foreach (DalbelorLL.K_DataBase db in listeDb)
                        {
                            // Each database is posted as its own Dispatcher item, so the UI adds
                            // them one at a time, interleaved with other work.
                            ChargerDatabaseTree(db.Nom, db.InfoComplementaire, itemCollection);
                        }
                    }
                    catch (Exception ex)
                        {
                            ExceptionBox eb = new ExceptionBox(ex, false);
                            eb.ShowDialog();
                            busyAnimation.Visibility = Visibility.Hidden;
                            return;
                        }
                }
            }
            // Posted after every ChargerDatabaseTree call at the same priority, so the count
            // appears only after all the nodes are in place; e.g. 12 databases give "Databases
            // (12)".
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    if (listeDb != null)
                        itemCollection.Header = K_TreeViewItemHeader.Creer("Databases (" + listeDb.Count.ToString() + ")", bitmapSourceFolder, "");
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
        }

        /// <summary>
        /// Posts the creation of one database node with three empty folders: "Tables", "Views" and
        /// "Stored Procedures", tagged Tables, Vues and SPs. Each folder is loaded on its own first
        /// selection.
        /// </summary>
        private void ChargerDatabaseTree(string nom, string infoComplementaire, TreeViewItem itemCollection)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    // insertion de l'item
                    TreeViewItem item2 = new TreeViewItem();
                    // A non-empty infoComplementaire picks the databasePB icon and is also passed
                    // as the header's third argument; an empty one gives the plain database icon.
                    if (infoComplementaire != string.Empty)
                        item2.Header = K_TreeViewItemHeader.Creer(nom, bitmapSourceDatabasePb, infoComplementaire);
                    else
                        item2.Header = K_TreeViewItemHeader.Creer(nom, bitmapSourceDatabase, infoComplementaire);
                    item2.Tag = "Database";
                    itemCollection.Items.Add(item2);

                    TreeViewItem item = new TreeViewItem();
                    item.Header = K_TreeViewItemHeader.Creer("Tables", bitmapSourceFolder, "");
                    item.Tag = "Tables";
                    item2.Items.Add(item);

                    TreeViewItem item3 = new TreeViewItem();
                    item3.Header = K_TreeViewItemHeader.Creer("Views", bitmapSourceFolder, "");
                    item3.Tag = "Vues";
                    item2.Items.Add(item3);

                    TreeViewItem item4 = new TreeViewItem();
                    item4.Header = K_TreeViewItemHeader.Creer("Stored Procedures", bitmapSourceFolder, "");
                    item4.Tag = "SPs";
                    item2.Items.Add(item4);
                }));
        }

        /// <summary>
        /// The folder's parent is the database node, whose grandparent is the instance node, whose
        /// grandparent is the server node. K_DataBase is then built from the database name, the
        /// instance name and the server name.
        /// </summary>
        private void ChargerListeTables(TreeViewItem itemTables)
        {
            if (itemTables.Items.Count > 0)
                return;
            itemTables.Items.Clear();
            K_TreeViewItem ktableItem = new K_TreeViewItem(itemTables);
            K_TreeViewItem kdatabaseItem = ktableItem.GetKParent();
            K_TreeViewItem kInstanceItem = kdatabaseItem.GetKGrandParent();
            K_TreeViewItem kserveurItem = kInstanceItem.GetKGrandParent();
            this.db = new DalbelorLL.K_DataBase(kdatabaseItem.HeaderText, kInstanceItem.HeaderText, kserveurItem.TVItem.ToolTip.ToString());
            this.itemCollection = itemTables;
            try
            {
                // Captured into a local before the thread starts, so a later selection that
                // replaces this.db cannot change which database this thread lists.
                DalbelorLL.K_DataBase db = this.db;
                Thread t = new Thread(() => ChargerListeTablesAsync(db, itemTables));
                DalbelorHelper.RegisterThread(t, "treeviewserver");
                t.Start();
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
            this.itemCollection.IsExpanded = true;
        }
        /// <summary>
        /// Unlike the database loader, this one returns as soon as a query error is reported. The
        /// folder then keeps its plain "Tables" header with no count and no children, so a later
        /// selection retries.
        /// </summary>
        private void ChargerListeTablesAsync(DalbelorLL.K_DataBase db, TreeViewItem itemCollection)
        {
            // affichage de l'animation en attendant le résultat
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            Exception _ex;
            List<DalbelorLL.K_Table> listeTable = db.GetListeTable(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(_ex, false);
                    eb.ShowDialog();
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
                return;
            }
            object lockObject = new object();
            lock (lockObject)
            {
                foreach (DalbelorLL.K_Table t in listeTable)
                {
                    // Each table goes to the UI as a separate posted item, in the order
                    // GetListeTable returned them.
                    ChargerTableTree(t.Schema, t.Nom, itemCollection);
                }
            }
            // Posted last, so the count matches the nodes already added; e.g. 40 tables give
            // "Tables (40)".
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                itemCollection.Header = K_TreeViewItemHeader.Creer("Tables (" + listeTable.Count.ToString() + ")", bitmapSourceFolder, "");
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// The header is "schema.name", e.g. "dbo.Clients", and later code uses that text as the
        /// table name. Each table gets a "Columns" folder tagged Colonnes and an "Indexs" folder
        /// tagged Indexs.
        /// </summary>
        private void ChargerTableTree(string schema, string nom, TreeViewItem itemCollection)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    // insertion de l'item
                    TreeViewItem item2 = new TreeViewItem();
                    item2.Header = K_TreeViewItemHeader.Creer(schema + "." + nom, bitmapSourceTable, "");
                    item2.Tag = "Table";

                    itemCollection.Items.Add(item2);

                    TreeViewItem item = new TreeViewItem();
                    item.Header = K_TreeViewItemHeader.Creer("Columns", bitmapSourceFolder, "");
                    item.Tag = "Colonnes";
                    item2.Items.Add(item);

                    TreeViewItem item1 = new TreeViewItem();
                    item1.Header = K_TreeViewItemHeader.Creer("Indexs", bitmapSourceFolder, "");
                    item1.Tag = "Indexs";
                    item2.Items.Add(item1);
                }));
        }

        /// <summary>
        /// Same ancestor walk as ChargerListeTables: the parent is the database, followed by two
        /// grandparent hops to the instance and then the server.
        /// </summary>
        private void ChargerListeVues(TreeViewItem itemVues)
        {
            if (itemVues.Items.Count > 0)
                return;
            itemVues.Items.Clear();
            K_TreeViewItem kVuesItem = new K_TreeViewItem(itemVues);
            K_TreeViewItem kdatabaseItem = kVuesItem.GetKParent();
            K_TreeViewItem kInstanceItem = kdatabaseItem.GetKGrandParent();
            K_TreeViewItem kserveurItem = kInstanceItem.GetKGrandParent();
            this.db = new DalbelorLL.K_DataBase(kdatabaseItem.HeaderText, kInstanceItem.HeaderText, kserveurItem.TVItem.ToolTip.ToString());
            this.itemCollection = itemVues;
            try
            {
                DalbelorLL.K_DataBase db = this.db;
                Thread t = new Thread(() => ChargerListeVuesAsync(db, itemVues));
                DalbelorHelper.RegisterThread(t, "treeviewserver");
                t.Start();
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
            this.itemCollection.IsExpanded = true;
        }
        /// <summary>
        /// Views follow the table loader's rule: a reported error shows a dialog and returns before
        /// any node is posted.
        /// </summary>
        private void ChargerListeVuesAsync(DalbelorLL.K_DataBase db, TreeViewItem itemCollection)
        {
            // affichage de l'animation en attendant le résultat
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            Exception _ex;

            List<DalbelorLL.K_Vue> listeVue = db.GetListeVue(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(_ex, false);
                    eb.ShowDialog();
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
                return;
            }
            object lockObject = new object();
            lock (lockObject)
            {
                foreach (DalbelorLL.K_Vue t in listeVue)
                {
                    ChargerVueTree(t.Schema,t.Nom, itemCollection);
                }
            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                itemCollection.Header = K_TreeViewItemHeader.Creer("Views (" + listeVue.Count.ToString() + ")", bitmapSourceFolder, "");
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// View nodes are leaves tagged "Vue", with a "schema.name" header and no child folders.
        /// </summary>
        private void ChargerVueTree(string schema, string nom, TreeViewItem itemCollection)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    // insertion de l'item
                    TreeViewItem item2 = new TreeViewItem();
                    item2.Header = K_TreeViewItemHeader.Creer(schema + "." + nom, bitmapSourceView, "");
                    item2.Tag = "Vue";
                    itemCollection.Items.Add(item2);
                }));
        }

        /// <summary>
        /// Same walk and lazy rule as the other database-level folders, but the worker lists stored
        /// procedures.
        /// </summary>
        private void ChargerListeSP(TreeViewItem itemSP)
        {
            if (itemSP.Items.Count > 0)
                return;
            itemSP.Items.Clear();
            K_TreeViewItem kSPItem = new K_TreeViewItem(itemSP);
            K_TreeViewItem kdatabaseItem = kSPItem.GetKParent();
            K_TreeViewItem kInstanceItem = kdatabaseItem.GetKGrandParent();
            K_TreeViewItem kserveurItem = kInstanceItem.GetKGrandParent();
            this.db = new DalbelorLL.K_DataBase(kdatabaseItem.HeaderText, kInstanceItem.HeaderText, kserveurItem.TVItem.ToolTip.ToString());
            this.itemCollection = itemSP;
            try
            {
                DalbelorLL.K_DataBase db = this.db;
                Thread t = new Thread(() => ChargerListeSPAsync(db, itemSP));
                DalbelorHelper.RegisterThread(t, "treeviewserver");
                t.Start();
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
            this.itemCollection.IsExpanded = true;
        }
        /// <summary>
        /// A reported error returns before any node is posted, leaving "Stored Procedures" without
        /// a count.
        /// </summary>
        private void ChargerListeSPAsync(DalbelorLL.K_DataBase db, TreeViewItem itemCollection)
        {
            // affichage de l'animation en attendant le résultat
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            Exception _ex;

            List<DalbelorLL.K_SP> listeSP = db.GetListeSP(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(_ex, false);
                    eb.ShowDialog();
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
                return;
            }
            object lockObject = new object();
            lock (lockObject)
            {
                foreach (DalbelorLL.K_SP t in listeSP)
                {
                    ChargerSPTree(t.Schema, t.Nom, itemCollection);
                }
            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                itemCollection.Header = K_TreeViewItemHeader.Creer("Stored Procedures (" + listeSP.Count.ToString() + ")", bitmapSourceFolder, "");
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Stored procedure leaves reuse the view icon. Their "schema.name" header ends up in
        /// MyContext's ninth slot and is then passed to K_SP.
        /// </summary>
        private void ChargerSPTree(string schema, string nom, TreeViewItem itemCollection)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    // insertion de l'item
                    TreeViewItem item2 = new TreeViewItem();
                    item2.Header = K_TreeViewItemHeader.Creer(schema + "." + nom, bitmapSourceView, "");
                    item2.Tag = "SP";
                    itemCollection.Items.Add(item2);
                }));
        }

        /// <summary>
        /// The folder's parent is the table node (held in kTablesItem). From there: table →
        /// database → instance → server by grandparent hops. K_Table receives the table's
        /// "schema.name" header first.
        /// </summary>
        private void ChargerListeColonnes(TreeViewItem itemColonnes)
        {
            if (itemColonnes.Items.Count > 0)
                return;
            itemColonnes.Items.Clear();
            K_TreeViewItem kColonnesItem = new K_TreeViewItem(itemColonnes);
            K_TreeViewItem kTablesItem = kColonnesItem.GetKParent();
            K_TreeViewItem kdatabaseItem = kTablesItem.GetKGrandParent();
            K_TreeViewItem kInstanceItem = kdatabaseItem.GetKGrandParent();
            K_TreeViewItem kserveurItem = kInstanceItem.GetKGrandParent();
            this.table = new DalbelorLL.K_Table(kTablesItem.HeaderText, kdatabaseItem.HeaderText, kInstanceItem.HeaderText, kserveurItem.TVItem.ToolTip.ToString());
            this.itemCollection = itemColonnes;
            try
            {
                DalbelorLL.K_Table table = this.table;
                Thread t = new Thread(() => ChargerListeColonnesAsync(table, itemColonnes));
                DalbelorHelper.RegisterThread(t, "treeviewserver");
                t.Start();
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
            this.itemCollection.IsExpanded = true;
        }
        /// <summary>
        /// GetListeColonnes has no error output, so there is no error dialog path here. The counted
        /// header is posted once the list is returned.
        /// </summary>
        private void ChargerListeColonnesAsync(DalbelorLL.K_Table table, TreeViewItem itemCollection)
        {
            // affichage de l'animation en attendant le résultat
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            List<DalbelorLL.K_Colonne> listeColonne = table.GetListeColonnes();

            object lockObject = new object();
            lock (lockObject)
            {
                foreach (DalbelorLL.K_Colonne c in listeColonne)
                {
                    ChargerColonneTree(c.Nom, c.TypeLit, itemCollection);
                }

            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                itemCollection.Header = K_TreeViewItemHeader.Creer("Columns (" + listeColonne.Count.ToString() + ")", bitmapSourceFolder, "");
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }
        /// <summary>
        /// The header is the column name directly followed by TypeLit, with nothing inserted
        /// between them, so any spacing comes from TypeLit itself. This combined text is what
        /// ChangerContexte stores as the column.
        /// </summary>
        private void ChargerColonneTree(string nom, string type, TreeViewItem itemCollection)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    TreeViewItem item2 = new TreeViewItem();
                    string text = nom + type;
                    item2.Header = K_TreeViewItemHeader.Creer(text, bitmapSourceColumn, "");
                    item2.Tag = "Colonne";
                    itemCollection.Items.Add(item2);
                }));
        }

        /// <summary>
        /// Same walk as ChargerListeColonnes. Here the ancestors are read before Clear, which makes
        /// no difference because the collection is already empty at that point.
        /// </summary>
        private void ChargerListeIndexs(TreeViewItem itemIndexs)
        {
            if (itemIndexs.Items.Count > 0)
                return;
            K_TreeViewItem kColonnesItem = new K_TreeViewItem(itemIndexs);
            K_TreeViewItem kTablesItem = kColonnesItem.GetKParent();
            K_TreeViewItem kdatabaseItem = kTablesItem.GetKGrandParent();
            K_TreeViewItem kInstanceItem = kdatabaseItem.GetKGrandParent();
            K_TreeViewItem kserveurItem = kInstanceItem.GetKGrandParent();
            itemIndexs.Items.Clear();
            this.table = new DalbelorLL.K_Table(kTablesItem.HeaderText, kdatabaseItem.HeaderText, kInstanceItem.HeaderText, kserveurItem.TVItem.ToolTip.ToString());
            this.itemCollection = itemIndexs;
            try
            {
                DalbelorLL.K_Table table = this.table;
                Thread t = new Thread(() => ChargerListeIndexAsync(table, itemIndexs));
                DalbelorHelper.RegisterThread(t, "treeviewserver");
                t.Start();
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
            this.itemCollection.IsExpanded = true;
        }
        /// <summary>
        /// Like the column loader, there is no error output here, and the counted header "Indexs
        /// (n)" is posted after the nodes.
        /// </summary>
        private void ChargerListeIndexAsync(DalbelorLL.K_Table table, TreeViewItem itemCollection)
        {
            // affichage de l'animation en attendant le résultat
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            List<DalbelorLL.K_Index> listeIndex = table.GetListeIndex();

            object lockObject = new object();
            lock (lockObject)
            {
                foreach (DalbelorLL.K_Index c in listeIndex)
                {
                    ChargerIndexTree(c.Nom, c.TypeKey, itemCollection);
                }

            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                itemCollection.Header = K_TreeViewItemHeader.Creer("Indexs (" + listeIndex.Count.ToString() + ")", bitmapSourceFolder, "");
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }
        /// <summary>
        /// IndexKeyType comes from SQL Server Management Objects. DriPrimaryKey gets the
        /// primary-key icon; the other values, such as None and DriUniqueKey, get the plain index
        /// icon.
        /// </summary>
        private void ChargerIndexTree(string nom, Microsoft.SqlServer.Management.Smo.IndexKeyType type, TreeViewItem itemCollection)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    TreeViewItem item2 = new TreeViewItem();
                    if (type == Microsoft.SqlServer.Management.Smo.IndexKeyType.DriPrimaryKey)
                        item2.Header = K_TreeViewItemHeader.Creer(nom, bitmapSourcePk, "");
                    else
                        item2.Header = K_TreeViewItemHeader.Creer(nom, bitmapSourceIndex, "");

                    item2.Tag = "Index";
                    itemCollection.Items.Add(item2);
                }));
        }
        /// <summary>
        /// The add windows for servers, instances and groups open without blocking, and this
        /// handler does not rebuild the tree afterwards.
        /// </summary>
        private void BuAddServer_Click(object sender, RoutedEventArgs e)
        {
            AddServer f = new AddServer();
            f.Show();
        }

        private void BuAddInstance_Click(object sender, RoutedEventArgs e)
        {
            AddInstance f = new AddInstance();
            f.Show();
        }

        private void BuAddGroupe_Click(object sender, RoutedEventArgs e)
        {
            AddGroupe f = new AddGroupe();
            f.Show();
        }

        /// <summary>
        /// Same action as pressing Delete on a server node; both paths go through DeleteServer.
        /// </summary>
        private void miServer_Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteServer();
        }

        /// <summary>
        /// The selected node must be a server, because its ToolTip name is what identifies the
        /// K_Serveur. After Supprimer, the whole tree is rebuilt, which drops every lazily loaded
        /// folder and expansion state below the groups.
        /// </summary>
        private void DeleteServer()
        {
            K_TreeViewItem serveurItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            if (MessageBox.Show("Are you sure to delete this server ? ", "Alert !", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(serveurItem.TVItem.ToolTip.ToString());
                serveur.Supprimer();
                ActualiserTreeview();
            }
        }

        /// <summary>
        /// Opens the server editor modally, pre-filled from the server found by its ToolTip name.
        /// The tree is not rebuilt here.
        /// </summary>
        private void miServer_Update_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem serveurItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(serveurItem.TVItem.ToolTip.ToString());
            AddServer f = new AddServer(serveur);
            f.ShowDialog();
        }

        private void miInstance_Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteInstance();
        }

        /// <summary>
        /// Asks first and only then reads the selection, which must be an instance node: its
        /// grandparent is the server and its header is the instance name.
        /// </summary>
        private void DeleteInstance()
        {
            if (MessageBox.Show("Are you sure to delete this Instance ? ", "Alert !", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                K_TreeViewItem serveurItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
                DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(serveurItem.GetKGrandParent().TVItem.ToolTip.ToString());
                DalbelorLL.K_Instance instance = new DalbelorLL.K_Instance(serveurItem.HeaderText, serveur.Id);
                instance.Supprimer();
                ActualiserTreeview();
            }
        }

        /// <summary>
        /// The selected instance node is turned back into a K_Instance the same way as in
        /// DeleteInstance, then handed to the editor window.
        /// </summary>
        private void miInstance_Update_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem serveurItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(serveurItem.GetKGrandParent().TVItem.ToolTip.ToString());
            AddInstance f = new AddInstance(new DalbelorLL.K_Instance(serveurItem.HeaderText, serveur.Id));
            f.Show();
        }

        private void miGroupe_Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteGroup();
        }

        /// <summary>
        /// Group id 0 is refused before any confirmation. Any other Uid is parsed back to the
        /// group's int id, deleted, and the tree rebuilt.
        /// </summary>
        private void DeleteGroup()
        {
            K_TreeViewItem groupeItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            // Group 0 (Uid "0") is the default group.
            if (groupeItem.TVItem.Uid == "0")
            {
                ExceptionBox eb = new ExceptionBox(new Exception("You can't delete this group"),true);
                eb.ShowDialog();
                return;
            }
            if ((MessageBox.Show("Are you sure to delete this Group ? ", "Alert !", MessageBoxButton.YesNo) == MessageBoxResult.Yes))
            {
                DalbelorLL.K_Groupe groupe = new DalbelorLL.K_Groupe(Int32.Parse(groupeItem.TVItem.Uid));
                groupe.Supprimer();
                ActualiserTreeview();
            }
        }

        private void miGroup_Update_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem groupeItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            // Same guard as DeleteGroup: the group with Uid "0" cannot be edited.
            if (groupeItem.TVItem.Uid == "0")
            {
                ExceptionBox eb = new ExceptionBox(new Exception("You can't update this group"), true);
                eb.ShowDialog();
                return;
            }
            DalbelorLL.K_Groupe groupe = new DalbelorLL.K_Groupe(Int32.Parse(groupeItem.TVItem.Uid));
            AddGroupe f = new AddGroupe(groupe);

            f.Show();
        }

        /// <summary>
        /// Public full rebuild. The search text is not reapplied, so every new node is visible
        /// whatever TxtSearchServer holds.
        /// </summary>
        public void ActualiserTreeview()
        {
            treeView1.Items.Clear();
            ChargerTreeView();
        }

        /// <summary>
        /// Acts on the database stored in MyContext, i.e. the one on the path of the last selected
        /// node. The same ExceptionBox used for errors shows the success message, with true as the
        /// second argument as for the other notices in this file.
        /// </summary>
        private void miDatabase_SingleUserImmediate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DalbelorLL.K_DataBase db = new DalbelorLL.K_DataBase(MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                db.SetSingleUserImmediate();
                ExceptionBox eb = new ExceptionBox(new Exception("Database in Single User Mode"), true);
                eb.ShowDialog();
            }
                catch(Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        /// <summary>
        /// Same pattern as the immediate variant, but calls SetSingleUserNoWait on the context's
        /// database.
        /// </summary>
        private void miDatabase_SingleUserNoWait_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DalbelorLL.K_DataBase db = new DalbelorLL.K_DataBase(MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                db.SetSingleUserNoWait();
                ExceptionBox eb = new ExceptionBox(new Exception("Database in Single User Mode"), true);
                eb.ShowDialog();
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        /// <summary>
        /// Same pattern, calling SetMultiUser on the context's database.
        /// </summary>
        private void miDatabase_MultiUser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DalbelorLL.K_DataBase db = new DalbelorLL.K_DataBase(MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                db.SetMultiUser();
                ExceptionBox eb = new ExceptionBox(new Exception("Database in Multi User Mode"), true);
                eb.ShowDialog();
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        /// <summary>
        /// Opens a new editor tab holding requete. If MyContext has no document pane, nothing
        /// happens. The title and the editor's Contexte are both "server/instance/database" taken
        /// from MyContext.
        /// </summary>
        private void OuvrirScript(string requete)
        {
            #region Ouverture du script avec la requete lancée

            // recuperation du panel à remplir
            LayoutDocumentPane documentpane1 = MyContext.GetDocumentPane();
            if (documentpane1 != null)
            {
                //Creation de l'entête
                LayoutDocument doc1 = new LayoutDocument();
                doc1.Title = "SQL Editor - " + MyContext.GetServer() + "/" + MyContext.GetInstance() + "/" + MyContext.GetDatabase();
                doc1.IconSource = MyContext.GetImageGroupe();
                // The document is added and activated before its content is set. A fresh Guid
                // becomes both its ContentId and the id passed to SqlEditor2.
                documentpane1.Children.Add(doc1);
                doc1.IsActive = true;
                //Creation de l'id du LayoutContent
                string id = Guid.NewGuid().ToString();
                doc1.ContentId = id; 
                controles.SqlEditor2 scriptEditor = new controles.SqlEditor2(requete, id);
                doc1.Content = scriptEditor;
                scriptEditor.Contexte = MyContext.GetServer() + "/" + MyContext.GetInstance() + "/" + MyContext.GetDatabase();
            }
            #endregion
        }
        /// <summary>
        /// The three table script items differ only in which K_Table method produces the text:
        /// ScripterSimple, Scripter or ScripterAll. Each builds the table from the context's
        /// "schema.name" table slot.
        /// </summary>
        private void miTable_ScriptCreateSimple_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DalbelorLL.K_Table table = new DalbelorLL.K_Table(MyContext.GetTable(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                string requete = table.ScripterSimple();
                this.OuvrirScript(requete);
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        private void miTable_ScriptCreate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DalbelorLL.K_Table table = new DalbelorLL.K_Table(MyContext.GetTable(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                string requete = table.Scripter();
                this.OuvrirScript(requete);
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        private void miTable_ScriptCreateAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DalbelorLL.K_Table table = new DalbelorLL.K_Table(MyContext.GetTable(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                string requete = table.ScripterAll();
                this.OuvrirScript(requete);
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        /// <summary>
        /// The view is taken from MyContext's view slot, which ChangerContexte fills only when a
        /// view node is selected.
        /// </summary>
        private void miView_ScriptCreate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DalbelorLL.K_Vue vue = new DalbelorLL.K_Vue(MyContext.GetView(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                string requete = vue.Scripter();
                this.OuvrirScript(requete);
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        /// <summary>
        /// The stored procedure is taken from MyContext's ninth slot and scripted into a new editor
        /// tab.
        /// </summary>
        private void miSP_ScriptCreate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DalbelorLL.K_SP sp = new DalbelorLL.K_SP(MyContext.GetSP(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                string requete = sp.Scripter();
                this.OuvrirScript(requete);
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        /// <summary>
        /// Finds the group from the node's Uid parsed to int, while miGroup_DashboardAO_Click finds
        /// it by the ToolTip name instead.
        /// </summary>
        private void miGroup_Dashboard_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem groupeItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            DalbelorLL.K_Groupe groupe = new DalbelorLL.K_Groupe(Int32.Parse(groupeItem.TVItem.Uid));
            #region Creation du dashboard
            // recuperation du panel à remplir
            LayoutDocumentPane documentpane1 = MyContext.GetDocumentPane();
            if (documentpane1 != null)
            {
                //Creation de l'entête
                LayoutDocument doc1 = new LayoutDocument();
                doc1.Title = "Dashboard " + groupe.Name;
                doc1.IconSource = MyContext.GetImageGroupe();
                documentpane1.Children.Add(doc1);
                doc1.IsActive = true;
                //Creation de l'id du LayoutContent
                string id = Guid.NewGuid().ToString();
                // The new Guid is passed to the Dashboard and also stored as the document's
                // ContentId.
                controles.Dashboard dashboard = new controles.Dashboard(groupe.Id, id);
                doc1.Content = dashboard;
                doc1.ContentId = id;
            }
            #endregion
        }

        /// <summary>
        /// A right-click focuses the TreeViewItem under the pointer. A WPF TreeViewItem selects
        /// itself when it gets focus, so SelectedItemChanged sets the context and menu for the
        /// clicked node. Clicks that hit no item are left unhandled.
        /// </summary>
        private void treeView1_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = VisualUpwardSearch(e.OriginalSource as DependencyObject);
            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Climbs visual parents from the element that was hit, such as the text inside a header,
        /// up to the first TreeViewItem. It returns null when it reaches the top without finding
        /// one.
        /// </summary>
        static TreeViewItem VisualUpwardSearch(DependencyObject source)
        {
            while (source != null && !(source is TreeViewItem))
                source = VisualTreeHelper.GetParent(source);

            return source as TreeViewItem;
        }

        private void miTable_SelectTop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The query text is built from the K_Table's Schema and Nom, e.g. "select top 100
                // * from dbo.Clients (nolock) ".
                DalbelorLL.K_Table table = new DalbelorLL.K_Table(MyContext.GetTable(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                // This editor also receives server, instance and database explicitly, unlike the
                // one created in OuvrirScript.
                string requete = "select top 100 * from " + table.Schema + "." + table.Nom + " (nolock) ";
                #region Ouverture du script avec la requete lancée

                // recuperation du panel à remplir
                LayoutDocumentPane documentpane1 = MyContext.GetDocumentPane();
                if (documentpane1 != null)
                {
                    //Creation de l'entête
                    LayoutDocument doc1 = new LayoutDocument();
                    doc1.Title = "SQL Editor - " + MyContext.GetServer() + "/" + MyContext.GetInstance() + "/" + MyContext.GetDatabase();
                    doc1.IconSource = MyContext.GetImageGroupe();
                    documentpane1.Children.Add(doc1);
                    doc1.IsActive = true;
                    //Creation de l'id du LayoutContent
                    string id = Guid.NewGuid().ToString();
                    doc1.ContentId = id;
                    controles.SqlEditor2 scriptEditor = new controles.SqlEditor2(table.ServeurName, table.InstanceName, table.DbName, requete, true, id);
                    scriptEditor.Contexte = MyContext.GetServer() + "/" + MyContext.GetInstance() + "/" + MyContext.GetDatabase();
                    doc1.Content = scriptEditor;

                }
                #endregion
            }
            catch (Exception ex)
            {
                ExceptionBox eb = new ExceptionBox(ex, false);
                eb.ShowDialog();
            }
        }

        /// <summary>
        /// Acts only on Return with a non-empty text. It scans only the direct children of the
        /// selected node, so the "Tables" folder must be selected, and it compares upper-cased
        /// text, e.g. "cli" matches "dbo.Clients". The first match is selected and focused, which
        /// in turn runs SelectedItemChanged for it.
        /// </summary>
        private void TxtRechercheTable_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            TextBox txtb = (TextBox)sender;
            string recherche = txtb.Text;
            if (recherche.Length > 0)
            {
                K_TreeViewItem kitem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
                //objet TreeViewitem personnalisé
                // parcours de tout les éléments du treeview enfant
                foreach (TreeViewItem item in kitem.TVItem.Items)
                {
                    K_TreeViewItem kitem3 = new K_TreeViewItem(item);
                    if (kitem3.Tag == "Table")
                        if (kitem3.HeaderText.ToUpper().Contains(recherche.ToUpper()))
                        {
                            item.IsSelected = true;
                            item.Focus();
                            return;
                        }
                }
            }
        }

        /// <summary>
        /// Same search as for tables, restricted to children tagged "Vue", so the "Views" folder
        /// must be the selected node.
        /// </summary>
        private void TxtRechercheVue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            TextBox txtb = (TextBox)sender;
            string recherche = txtb.Text;
            if (recherche.Length > 0)
            {
                K_TreeViewItem kitem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
                //objet TreeViewitem personnalisé
                // parcours de tout les éléments du treeview enfant
                foreach (TreeViewItem item in kitem.TVItem.Items)
                {
                    K_TreeViewItem kitem3 = new K_TreeViewItem(item);
                    if (kitem3.Tag == "Vue")
                        if (kitem3.HeaderText.ToUpper().Contains(recherche.ToUpper()))
                        {
                            item.IsSelected = true;
                            item.Focus();
                            return;
                        }
                }
            }
        }

        /// <summary>
        /// Same search, restricted to children tagged "SP" under the selected "Stored Procedures"
        /// folder.
        /// </summary>
        private void TxtRechercheSP_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            TextBox txtb = (TextBox)sender;
            string recherche = txtb.Text;
            if (recherche.Length > 0)
            {
                K_TreeViewItem kitem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
                //objet TreeViewitem personnalisé
                // parcours de tout les éléments du treeview enfant
                foreach (TreeViewItem item in kitem.TVItem.Items)
                {
                    K_TreeViewItem kitem3 = new K_TreeViewItem(item);
                    if (kitem3.Tag == "SP")
                        if (kitem3.HeaderText.ToUpper().Contains(recherche.ToUpper()))
                        {
                            item.IsSelected = true;
                            item.Focus();
                            return;
                        }
                }
            }
        }

        /// <summary>
        /// Opens the server window preset with the selected group, found by its ToolTip name and
        /// then turned into its Id.
        /// </summary>
        private void miGroupe_AddServer_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem itemserver = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            AddServer f = new AddServer(new DalbelorLL.K_Groupe(itemserver.TVItem.ToolTip.ToString()).Id);
            f.Show();
        }

        /// <summary>
        /// Opens the instance window preset with the selected server, found by its ToolTip name.
        /// </summary>
        private void miServer_AddInstance_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem serveurItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            AddInstance f = new AddInstance(new DalbelorLL.K_Serveur(serveurItem.TVItem.ToolTip.ToString()).Id);
            f.Show();
        }

        private void miInstance_ActivateSSRS_Click(object sender, RoutedEventArgs e)
        {
            // The selected node must be an instance: its grandparent supplies the server, and its
            // header supplies the instance name.
            K_TreeViewItem serveurItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(serveurItem.GetKGrandParent().TVItem.ToolTip.ToString());
            DalbelorLL.K_Instance instance = new DalbelorLL.K_Instance(serveurItem.HeaderText, serveur.Id);
            ActivateSSRS f = new ActivateSSRS(instance,serveur);
            f.Show();
            
        }

        /// <summary>
        /// Collapses three levels: groups, servers, and each server's children (its "Instances"
        /// folder). Deeper nodes keep their own IsExpanded value but stay hidden under collapsed
        /// parents.
        /// </summary>
        private void BuCollapse_Click(object sender, RoutedEventArgs e)
        {
            foreach (TreeViewItem group in treeView1.Items)
            {
                group.IsExpanded = false;
                foreach (TreeViewItem server in group.Items)
                {
                    server.IsExpanded = false;
                    foreach (TreeViewItem instance in server.Items)
                    {
                        instance.IsExpanded = false;
                    }
                }
            }

        }

        /// <summary>
        /// Expands only the groups; servers and folders keep whatever state they had.
        /// </summary>
        private void BuExpand_Click(object sender, RoutedEventArgs e)
        {
            foreach (TreeViewItem group in treeView1.Items)
            {
                group.IsExpanded = true;
            }
        }

        /// <summary>
        /// Down moves focus to the first visible group, skipping groups hidden by the search. If
        /// none is visible, or for any other key, the filter runs again, so it updates after every
        /// key release.
        /// </summary>
        private void TxtSearchServer_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
                foreach (TreeViewItem group in treeView1.Items)
                {
                    if (group.Visibility == Visibility.Visible)
                    {
                        group.IsSelected = true;
                        group.Focus();
                        return;
                    }
                }
            SearchServer();
        }

        /// <summary>
        /// Shows a server when its header or the name of one of its instances contains the search
        /// text, ignoring case. A group stays visible while at least one of its servers does, and
        /// is expanded whenever one of them matches.
        /// </summary>
        public void SearchServer()
        {
            string searchString = this.TxtSearchServer.Text;
            // on parcours les groupes
            foreach (TreeViewItem group in treeView1.Items)
            {
                // The counter starts at the number of servers and loses one for each hidden
                // server. E.g. 3 servers with 2 hidden leaves 1, so the group stays. A group with
                // no servers starts at 0 and is hidden even when the search is empty.
                int nbrItemFind =group.Items.Count ;
                foreach (TreeViewItem server in group.Items)
                {
                    K_TreeViewItem kserver = new K_TreeViewItem(server);
                    List<string> nameList = new List<string>();
                    // on parcours les instances
                    foreach (TreeViewItem instance in kserver.TVItem.Items)
                    {
                        // on parcours les bases de données
                        foreach (TreeViewItem dtb in instance.Items)
                        {
                            K_TreeViewItem kDtb = new K_TreeViewItem(dtb);
                            nameList.Add(kDtb.HeaderText);
                        }
                    }

                    //On recupere la liste des serveur dont le header match avec la recherche
                    if (kserver.HeaderText.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        server.Visibility = Visibility.Visible;
                        group.Visibility = Visibility.Visible;
                        group.IsExpanded = true;

                    }
                    // on recupere les liste dont les bases de données font partie
                    else if (nameList.Where(si => si.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList().Count > 0)
                    {
                        server.Visibility = Visibility.Visible;
                        group.Visibility = Visibility.Visible;
                        group.IsExpanded = true;
                    }
                    else
                    {
                        // Only the server is hidden here; the group's visibility is decided after
                        // all its servers have been checked.
                        server.Visibility = Visibility.Collapsed;
                        nbrItemFind--;
                    }
                }
                // si aucun element n'a été trouvé dans le groupe alors on masque le groupe aussi
                if (nbrItemFind < 1)
                    group.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Up on the first visible group returns focus to the search box, the reverse of Down in
        /// TxtSearchServer_KeyUp. Delete removes the selected group, server or instance, each after
        /// a confirmation, and ignores other node types.
        /// </summary>
        private void treeView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                TreeViewItem selected = treeView1.SelectedItem as TreeViewItem;
                // Items[0] is the default group. If the search has hidden it, the first visible
                // group takes its place.
                TreeViewItem first = treeView1.Items[0] as TreeViewItem;
                if (first.Visibility != Visibility.Visible)
                {
                    foreach (TreeViewItem group in treeView1.Items)
                    {
                        if (group.Visibility == Visibility.Visible)
                        {
                            first = group;
                            break;
                        }
                    }
                }
                if (selected == null || first == null)
                    return;
                if (selected == first)
                    this.TxtSearchServer.Focus();
            }

            if (e.Key == Key.Delete)
            {
                TreeViewItem selectedItem = treeView1.SelectedItem as TreeViewItem;
                if (selectedItem == null || selectedItem.Tag == null)
                    return;
                switch (selectedItem.Tag.ToString())
                {
                    case "Groupe":
                        DeleteGroup();
                        break;
                    case "Serveur":
                        DeleteServer();
                        break;
                    case "Instance":
                        DeleteInstance();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Puts the focus in the search box when the control loads, so typing filters the servers
        /// straight away.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.TxtSearchServer.Focus();
        }

        private void miGroup_DashboardAO_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem groupeItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            // Finds the group by its ToolTip name, while the plain dashboard parses the Uid
            // instead.
            DalbelorLL.K_Groupe groupe = new DalbelorLL.K_Groupe(groupeItem.TVItem.ToolTip.ToString());
            #region Creation du dashboard
            // recuperation du panel à remplir
            LayoutDocumentPane documentpane1 = MyContext.GetDocumentPane();
            if (documentpane1 != null)
            {
                //Creation de l'entête
                LayoutDocument doc1 = new LayoutDocument();
                doc1.Title = "Dashboard AO " + groupe.Name;
                doc1.IconSource = MyContext.GetImageGroupe();
                documentpane1.Children.Add(doc1);
                doc1.IsActive = true;
                //Creation de l'id du LayoutContent
                string id = Guid.NewGuid().ToString();
                // The same Guid is given to the DashboardAlwaysOn control and stored as the
                // document's ContentId.
                controles.DashboardAlwaysOn dashboard = new controles.DashboardAlwaysOn(groupe.Id, id);
                doc1.Content = dashboard;
                doc1.ContentId = id;
            }
            #endregion
        }

        private void miInstance_OpenSSMS_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem serveurItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(serveurItem.GetKGrandParent().TVItem.ToolTip.ToString());
            DalbelorLL.K_Instance instance = new DalbelorLL.K_Instance(serveurItem.HeaderText, serveur.Id);
            // The selected instance is opened with "master" as its database.
            DalbelorLL.K_DataBase db = new DalbelorLL.K_DataBase("master", instance.Name, serveur.Name);
            db.OpenInSSMS();
            return;
        }

        private void miDatabase_OpenSSMS_Click(object sender, RoutedEventArgs e)
        {
            // Opens whatever database MyContext holds from the last selection.
            DalbelorLL.K_DataBase db = new DalbelorLL.K_DataBase(MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
            db.OpenInSSMS();
            return;
        }

        private void miServer_OpenSSMS_Click(object sender, RoutedEventArgs e)
        {
            K_TreeViewItem serveurItem = new K_TreeViewItem((TreeViewItem)treeView1.SelectedItem);
            DalbelorLL.K_Serveur serveur = new DalbelorLL.K_Serveur(serveurItem.TVItem.ToolTip.ToString());
            // Items[0] is the server's "Instances" folder. SSMS opens on "master" only when the
            // server has exactly one instance; otherwise the user is told to select an instance.
            K_TreeViewItem instancesItem = new K_TreeViewItem(serveurItem.TVItem.Items[0] as TreeViewItem);
            if (instancesItem.TVItem.Items.Count == 1)
            {
                K_TreeViewItem instanceItem = new K_TreeViewItem(instancesItem.TVItem.Items[0] as TreeViewItem);
                DalbelorLL.K_Instance instance = new DalbelorLL.K_Instance(instanceItem.HeaderText, serveur.Id);
                DalbelorLL.K_DataBase db = new DalbelorLL.K_DataBase("master", instance.Name, serveur.Name);
                db.OpenInSSMS();
                return;
            }
            else
            {
                ExceptionBox eb = new ExceptionBox(new Exception("You must select an instance"), true);
                eb.ShowDialog();
            }
        }
    }
}
