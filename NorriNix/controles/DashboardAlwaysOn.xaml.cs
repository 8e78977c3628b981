/*
 * Shows a dashboard of SQL Server Availability Groups. On load, a background thread walks the
 * servers of the given group (or all servers when the group is -1), then their instances and their
 * Availability Groups. It builds one line per distinct group id and lists them in a selection grid
 * inside a modal popup. The groups the user picks are copied into Lignes, which LoadLines renders
 * as a tree of group rows with database child rows. The Run/Pause button starts or stops
 * refreshing: a worker thread updates each line off the UI thread and posts a tree rebuild back to
 * the dispatcher, while a DispatcherTimer repeats this every RefreshTimeSpan as long as the sheet
 * stays open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using KankuruLL;
using System.Windows.Threading;
using System.Drawing;


namespace NorriNix.controles
{
    public partial class DashboardAlwaysOn : UserControl
    {
        /// <summary>
        /// Default refresh interval of one minute. It is read only when LancerTimer creates the
        /// timer, so a new value from BuOkConfig_Click applies at the next Run.
        /// </summary>
        private TimeSpan RefreshTimeSpan = new TimeSpan(0, 1, 0);
        /// <summary>
        /// Key under which threads are registered with KankuruHelper; SheetStillOpen checks it on
        /// each tick to stop refreshing once the sheet is closed.
        /// </summary>
        public string _contentId;
        /// <summary>
        /// -1 means every server from ToolBox.ListeDesServeur; any other value is used as a
        /// K_Groupe id.
        /// </summary>
        int _groupe = 0;
        /// <summary>
        /// Every discovered group, one entry per group id, filled by InitListToSelect and bound to
        /// the selection grid.
        /// </summary>
        List<DashboardAlwaysOnLine> GroupToSelect;
        /// <summary>
        /// Groups chosen in the selection grid; these are the only lines refreshed and rendered.
        /// </summary>
        List<DashboardAlwaysOnLine> Lignes;
        /// <summary>
        /// Current refresh thread, replaced each time a refresh starts.
        /// </summary>
        Thread tTime;
        DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Set on the worker thread when a refresh begins and cleared on the UI thread after the
        /// rebuild, so a timer tick does not start a second refresh over the same lines.
        /// </summary>
        bool isLoading = false;

        public DashboardAlwaysOn(int groupe, string ContentId)
        {
            this.InitializeComponent();
             
            // Discovery is deferred to the Loaded handler, so the popup opened below shows its
            // busy animation while groups are still being found.
            _groupe = groupe;
            _contentId = ContentId;
            PBarRefresh.Visibility = Visibility.Collapsed;
            //--- chargement des groupes
            Lignes = new List<DashboardAlwaysOnLine>();
            GroupToSelect = new List<DashboardAlwaysOnLine>();

            //--- affichage popup sélection d'AG
            modalPopup.ShowModalContent();
        }

        private void DashboardAlwaysOn_Loaded(object sender, RoutedEventArgs e)
        {
            // Discovery queries every instance, so it runs off the UI thread and posts its results
            // back through the dispatcher.
            Thread initListToSelect = new Thread(new ThreadStart(InitListToSelect));
            KankuruHelper.RegisterThread(initListToSelect, _contentId);
            initListToSelect.Start();
        }

        private void BuGo_Click(object sender, RoutedEventArgs e)
        {
            GoGoGo();
        }

        private void GoGoGo()
        {
            // The tooltip text doubles as the run state: "Run" means stopped, and clicking starts
            // refreshing and switches the button to a pause image.
            if (BuGo.ToolTip.ToString() == "Run")
            {
                LancerTimer();
                Bitmap loadBitmapPause = Properties.Resources.pause;
                System.Windows.Controls.Image Img = new System.Windows.Controls.Image();
                Img.Source = KankuruHelper.loadBitmap(loadBitmapPause);
                BuGo.Content = Img;
                BuGo.ToolTip = "Pause";
                // Config is disabled while running because the interval is only applied when the
                // timer is created.
                BuConfig.IsEnabled = false;
            }
            else
            {
                StoperTimer();
                Bitmap loadBitmapPause = Properties.Resources.lecture;
                System.Windows.Controls.Image Img = new System.Windows.Controls.Image();
                Img.Source = KankuruHelper.loadBitmap(loadBitmapPause);
                BuGo.Content = Img;
                BuGo.ToolTip = "Run";
                BuConfig.IsEnabled = true;

            }
        }

        private void LancerTimer()
        {
            //-----------------------------
            // on rentre dans la boucle d'auto refresh
            tTime = new Thread(new ThreadStart(UpdateLines));
            KankuruHelper.RegisterThread(tTime, _contentId);
            tTime.Start();

            //---------------------------
            // Dispatcher timer RAFRAICHISSMENT CONTINU
            this.dispatcherTimer = new DispatcherTimer();
            // A new timer is created on every start; the toggle in GoGoGo stops the previous one
            // through StoperTimer before this can run again.
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);

            dispatcherTimer.Interval = RefreshTimeSpan;
            KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Once the sheet is closed, the timer and thread are stopped instead of refreshing a
            // control nobody sees.
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }
            // The bar restarts at 0 and gains one step per successful line in UpdateLine, out of
            // Maximum = Lignes.Count.
            PBarRefresh.Value = 0;
            PBarRefresh.Visibility = Visibility.Visible;

            // If the previous refresh is still running, this tick is skipped and the timer keeps
            // ticking.
            if (!isLoading)
            {
                tTime = new Thread(new ThreadStart(UpdateLines));
                KankuruHelper.RegisterThread(tTime, _contentId);
                tTime.Start();
            }
            // Forcing the CommandManager to raise the RequerySuggested event
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        private void StoperTimer()
        {
            // arret dispatcherTimer
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                // Only an enabled timer is stopped and unregistered.
                dispatcherTimer.IsEnabled = false;
                dispatcherTimer.Stop();
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimer);
            }
            // arret thread refresh
            if (tTime != null && tTime.ThreadState == ThreadState.Running)
            {
                tTime.Abort();
                KankuruHelper.UnregisterThread(tTime, _contentId);
            }
        }

        /// <summary>
        /// Items are appended, so every caller clears TreeListViewResult first. IsExpanded is
        /// copied from each line, so groups the user opened stay open across rebuilds.
        /// </summary>
        private void LoadLines()
        {
            foreach (DashboardAlwaysOnLine l in Lignes)
            {
                TreeViewItem ti_groupe = new TreeViewItem() { Header = l , IsExpanded=l.IsExpanded};
                // The handlers write expansion back to the line, which decides whether UpdateLine
                // fetches database details.
                ti_groupe.Expanded += new RoutedEventHandler(TreeListViewExpander_Expanded);
                ti_groupe.Collapsed += new RoutedEventHandler(TreeListViewExpander_Collapsed);

                if(l.ListDatabase != null)
                    foreach (DashboardAlwaysOnLine db in l.ListDatabase)
                    {
                        TreeViewItem ti_db = new TreeViewItem() { Header = db };
                        ti_groupe.Items.Add(ti_db);
                    }
                TreeListViewResult.Items.Add(ti_groupe);
            }
            ReorganiserColonnes();
        }

        private void TreeListViewResult_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ReorganiserColonnes();
        }

        private void ReorganiserColonnes()
        {
            // The width is split into 10.5 units: 2.5 for the name column and 8 for the second
            // minus 27 pixels. For example, 840 gives a unit of 80, then 200 and 613. Widths of 80
            // or less are left alone.
            double ctWidth = TreeListViewResult.RenderSize.Width;
            if (ctWidth > 80)
            {
                double largeurMoyenne = (ctWidth / 10.5);

                TreeListViewResult.Columns[0].Width = largeurMoyenne * 2.5;//Nom
                TreeListViewResult.Columns[1].Width = (largeurMoyenne * 8) - 27; 
            }
        }

        /// <summary>
        /// Runs on a worker thread and mutates the lines in place; only the tree rebuild is
        /// marshalled to the UI thread.
        /// </summary>
        private void UpdateLines()
        {
            //--- On update les lignes en tâche de fond
            isLoading = true;
            foreach (DashboardAlwaysOnLine l in Lignes)
            {
                UpdateLine(l);
            }
            //--- on recharge
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                TreeListViewResult.Items.Clear();
                LoadLines();
                // The bar is forced to Maximum at the end because failed lines never advanced it.
                PBarRefresh.Value = PBarRefresh.Maximum;
                PBarRefresh.Visibility = Visibility.Collapsed;
                isLoading = false;
            }));
        }

        /// <summary>
        /// Stops at the first failure and stores its message in ToolTipEtat, so a failing group
        /// skips its progress step. Errors from RefreshInfoDatabase are not checked.
        /// </summary>
        private void UpdateLine(DashboardAlwaysOnLine l)
        {
            // Listes des replicas
            Exception myException;
            l.SetListReplica(out myException);
            if (myException != null)
            {
                l.ToolTipEtat = myException.Message;
                return;
            }
            // Info générales
            l.RefreshInfo(out myException);
            if (myException != null)
            {
                l.ToolTipEtat = myException.Message;
                return;
            }
            //---- on update que si l'user veut voir les details
            if (l.IsExpanded)
            {
                l.RefreshInfoDatabase(out myException);
            }
            //---------- Progress bar
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                PBarRefresh.Value = PBarRefresh.Value + 1;
            }));
        }

        private void InitListToSelect()
        {
            List<int> listServer;
            Exception myException;
            //----- remplissage  des serveurs
            if (_groupe == -1)
            {
                listServer = ToolBox.ListeDesServeur();
            }
            else
            {
                string errorMessage;
                K_Groupe myG = new K_Groupe(_groupe);
                listServer = myG.ListeDesServeurs(out errorMessage);
            }

            // Counts distinct groups found. The status delegates capture this variable, so the
            // text shows its value when the dispatcher runs them, not when they were queued.
            int _found = 0;

            foreach (int srvID in listServer)
            {
                K_Serveur myServer = new K_Serveur(srvID);
                //---------------
                // remplissage  des instances
                List<int> listInstanceID;
                listInstanceID = myServer.ListeDesInstance(out myException);
                foreach (int insID in listInstanceID)
                {
                    K_Instance myInstance = new K_Instance(insID);
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
                    {
                        TxtDiscovery.Text = "Discovering Availability Groups on " + myServer.Name + @"\" + myInstance.Name + "... " + _found.ToString() + " found";
                    }));

                    // If GetAvalabilityGroup throws, this empty table remains, so that instance
                    // adds no groups and discovery continues with the next one.
                    DataTable dtAvailability = new DataTable();
                    try
                    {
                        dtAvailability = myInstance.GetAvalabilityGroup(out myException);
                    }
                    catch (Exception ex)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
                        {
                            ExceptionBox eb = new ExceptionBox(ex, false);
                            eb.ShowDialog();
                        }));
                    }
                    //---------------
                    // remplissage  des groupes AG
                    DashboardAlwaysOnLine DAOline = new DashboardAlwaysOnLine();
                    foreach (DataRow dr in dtAvailability.Rows)
                    {
                        string _group = dr["groupId"].ToString();
                        // A group seen on several instances is added only once, with the host and
                        // credentials of the first instance where it was found.
                        if (!GroupToSelect.Exists(z=> z.GroupId == _group))
                        {
                            DAOline = new DashboardAlwaysOnLine();
                            DAOline.GroupId = dr["groupId"].ToString();
                            DAOline.Name = dr["groupName"].ToString();
                            DAOline.Host = myInstance.ServerInstance();

                            DAOline.Type = KDefault.ObjectType.AVAILABILITY_AG;
                            DAOline.MajDate = DateTime.Now;
                            DAOline.IsExpanded = false;

                            //--- les variable envoyer aux replicas
                            DAOline.Login = myInstance.AuthUser;
                            DAOline.Password = myInstance.AuthPsw;
                            DAOline.IsWindowsAuthentication = (myInstance.AuthMode == 1 ? true : false);

                            //--- la liste des replicas sera remplis à la première invocation
                            K_AvailabilityGroupReplica firstReplica = new K_AvailabilityGroupReplica();
                            firstReplica.GroupId = DAOline.GroupId;
                            firstReplica.Host = myInstance.ServerInstance();
                            firstReplica.IsPrimary = false;
                            firstReplica.IsWindowsAuthentication = (myInstance.AuthMode == 1 ? true : false);
                            firstReplica.Login = myInstance.AuthUser;
                            firstReplica.Password = myInstance.AuthPsw;

                            DAOline.ListReplica = new List<K_AvailabilityGroupReplica>();
                            DAOline.ListReplica.Add(firstReplica);

                            // Errors from these two calls are not checked; the group is added to
                            // the selection list either way.
                            DAOline.SetListReplica(out myException);

                            DAOline.SetListDatabase(out myException);
                            GroupToSelect.Add(DAOline);
                            _found++;
                        }
                    }
                }
            }
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(delegate()
            {
                dataGridAgSelect.ItemsSource = GroupToSelect;
                // Every discovered group starts selected, so confirming without changes monitors
                // all of them.
                dataGridAgSelect.SelectAll();
                busyAnimationSelectAg.Visibility = Visibility.Collapsed;
                TxtDiscovery.Visibility = Visibility.Collapsed;
            }));
        }

        private void TreeListViewExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // Records expansion on the line so the next refresh fetches its database details.
            var tvi = e.Source as TreeViewItem;
            if (tvi == null)
                return;
            var ListeLine = tvi.Header as DashboardAlwaysOnLine;
            if (ListeLine == null)
                return;
            ListeLine.IsExpanded = true;

        }

        /// <summary>
        /// Collapsing clears the flag, so later refreshes skip that group's database details.
        /// </summary>
        private void TreeListViewExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            var tvi = e.Source as TreeViewItem;
            if (tvi == null)
                return;
            var ListeLine = tvi.Header as DashboardAlwaysOnLine;
            if (ListeLine == null)
                return;
            ListeLine.IsExpanded = false;
        }

        private void BuScrollTop_Click(object sender, RoutedEventArgs e)
        {
            //--- cache tout les expanders
            foreach (DashboardAlwaysOnLine l in Lignes)
            {
                l.IsExpanded = false;
            }
            //--- Rebuild
            TreeListViewResult.Items.Clear();
            LoadLines();
        }

        private void BuOkListeAG_Click(object sender, RoutedEventArgs e)
        {
            busyAnimationSelectAg.Visibility = Visibility.Visible;

            foreach (DashboardAlwaysOnLine ag in dataGridAgSelect.SelectedItems)
            {
                // Selected groups are appended to Lignes, and these same objects are the ones
                // refreshed later.
                Lignes.Add(ag);
            }
            // With nothing selected, an error is shown and the popup stays open for another
            // choice.
            if (Lignes.Count == 0)
            {
                ExceptionBox eb = new ExceptionBox(new Exception("You must select at least 1 availability group !"), true);
                eb.ShowDialog();
                busyAnimationSelectAg.Visibility = Visibility.Collapsed;
                return;
            }
            // One progress step per selected group, matching the single increment per line in
            // UpdateLine.
            PBarRefresh.Maximum = Lignes.Count;
            LoadLines();

            busyAnimationSelectAg.Visibility = Visibility.Collapsed;
            modalPopup.HideModalContent();
        }

        private void MenuMarkSomethingChangedAsRead_Click(object sender, RoutedEventArgs e)
        {
            MenuItem s = e.OriginalSource as MenuItem;
            // CommandParameter carries the group id; SingleOrDefault relies on each id appearing
            // once in Lignes, which holds because discovery dedupes by id.
            string _groupe = s.CommandParameter.ToString();
            DashboardAlwaysOnLine l = Lignes.Where(z => z.GroupId == _groupe).SingleOrDefault();
            l.SomethingChangedImg = string.Empty;
            l.SomethingChangedToolTip = string.Empty;
            TreeListViewResult.Items.Clear();
            LoadLines();

        }

        private void BuConfig_Click(object sender, RoutedEventArgs e)
        {
            modalPopupConfig.ShowModalContent();
        }

        private void BuOkConfig_Click(object sender, RoutedEventArgs e)
        {
            // Fields that fail to parse become 0; for example, empty hours, "5" minutes and empty
            // seconds give a five-minute interval.
            int intHour = 0;
            int intMinute = 0;
            int intSecond = 0;
            int.TryParse(TxtRefreshHour.Text, out intHour);
            int.TryParse(TxtRefreshMinute.Text, out intMinute);
            int.TryParse(TxtRefreshSeconde.Text, out intSecond);
            // The new interval is used when Run next creates the timer; a running timer keeps its
            // old interval.
            RefreshTimeSpan = new TimeSpan(intHour, intMinute, intSecond);
            modalPopupConfig.HideModalContent();
        }



    }

}
