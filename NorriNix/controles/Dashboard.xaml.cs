/*
 * Shows a grid of server instances, one row per instance, with status columns for a set of checks.
 * Both constructors load the group selection, the configuration and the instance list, then pick
 * the status images and show or hide the check columns. The group checkboxes edit
 * ListeGroupesSelectionnes. The background instance load reads that list to decide which servers'
 * instances become rows, then hands the new table and instance list to the fields and the grid
 * through the dispatcher. The interval, threshold, thread and DispatcherTimer fields hold the
 * per-check settings and state for the timer-driven checks.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour Dashboard.xaml
    /// </summary>
    public partial class Dashboard : UserControl
    {
        #region Lib non inclus pour check windows visible
        /// <summary>
        /// Win32 call that returns the handle of the window currently in the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Win32 call that flashes the given window's caption once; bInvert chooses between
        /// flashing and restoring the window to its normal state.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool FlashWindow(IntPtr hwnd, bool bInvert);
        #endregion Lib non inclus pour check windows visible

        #region Section variable / const / liste
        private bool _isSauvegardeHistoriqueEnCours;
        private bool isUpdateDowntimeInProgress;
        /// <summary>
        /// Starts empty and is replaced as a whole, on the UI thread, each time an instance load
        /// completes.
        /// </summary>
        List<K_Instance> ListeDesInstances = new List<K_Instance>();
        List<int> ListDowntime = new List<int>();
        private string _contentId;

        /// <summary>
        /// Ids of the groups whose servers are loaded into the grid. It is filled by
        /// ChargerListeGroupe and kept in step with the group checkboxes, and it is read by the
        /// background instance load.
        /// </summary>
        List<int> ListeGroupesSelectionnes = new List<int>();

        //style images
        string _imgOk;
        /// <summary>
        /// Resource paths for the status images. They are set once by ChoixImages from
        /// pastilleLook.
        /// </summary>
        string _imgKo;
        string _imgKo2;
        string _imgInactif;
        string _imgRefresh;

        //Affichage Colonne
        bool statutActif = true;
        bool errorActif = true;
        bool jobActif = true;
        bool lockActif = true;
        bool pleActif = true;
        bool cpuActif = true;
        bool diskActif = true;
        bool fileActif = true;
        bool ssrsActif = true;
        bool backupActif = true;

        //Modele
        DataTable dtModel ;

        /// <summary>
        /// Cleared the first time auto-start fires, so later reloads from the loader button do not
        /// call GoGoGo again.
        /// </summary>
        bool isFirstCallForAutoStart = true;
        #region Thread
        Thread tTime1;
        Thread tTime2;
        Thread tTime3;
        Thread tTime4;
        Thread tTime5;
        Thread tTime6;
        Thread tTime7;
        Thread tTime8;
        Thread tTime9;
        Thread tTime10;
        Thread tTimeHistoriser;
        Thread tTimeDowntime;

        DispatcherTimer dispatcherTimerStatut;
        DispatcherTimer dispatcherTimerError;
        DispatcherTimer dispatcherTimerJobHistory;
        DispatcherTimer dispatcherTimerLock;
        DispatcherTimer dispatcherTimerPLE;
        DispatcherTimer dispatcherTimerCPU;
        DispatcherTimer dispatcherTimerDisk;
        DispatcherTimer dispatcherTimerFile;
        DispatcherTimer dispatcherTimerSSRS;
        DispatcherTimer dispatcherTimerBackup;
        DispatcherTimer dispatcherTimerHistoriser;
        DispatcherTimer dispatcherTimerDowntime;

        //Option temp récupération des logs
        bool isAutoStart;
        bool isAutoCollapse;
        bool isHistoriser;

        bool isStatutLoading;
        bool isErrorLoading;
        bool isJobHistoryLoading;
        bool isLockLoading;
        bool isPLELoading;
        bool isCPULoading;
        bool isDiskLoading;
        bool isFileLoading;
        bool isSSRSLoading;
        bool isbackupLoading;
        #endregion Thread

        /// <summary>
        /// Interval parts that are not initialised start at 0, as int fields do. For example,
        /// statusMinute and statusHeure are 0 next to statusSeconde = 5.
        /// </summary>
        private int statusSeconde = 5;
        private int statusMinute;
        private int statusHeure;
        private int pastilleLook = 0; // Default

        private int errorMinute = 5;
        private int errorHeure;
        private int errorSeconde;
        private int errorFromHeure = 6;
        private int errorFromJour = 0;
        private int errorFromMinute = 0;
        private int errorFromSeconde = 0;
        private int errorIsInformationalMessage = 0;
        private int errorIsDatabaseMail = 1;
        private int errorWithReplication = 1;
        private DateTime dateDerniereErreur;

        private int jobMinute = 15;
        private int jobHeure;
        private int jobSeconde;

        private int lockSeconde = 30;
        private int lockMinute = 0;
        private int lockHeure = 0;
        private int sessionDuration=1;

        private int PLEMinute = 1;
        private int PLEHeure = 0;
        private int PLESeconde = 0;
        private int PLESeuil = 300;
        private int PleSmartThreshold = 1;

        private int CPUMinute = 1;
        private int CPUHeure = 0;
        private int CPUSeconde = 0;
        private int CPUSeuil = 30;

        private int DiskMinute = 0;
        private int DiskSeconde;
        private int DiskHeure = 1;
        private int DiskSeuil = 7000;
        private int DiskSeuilPer = 20;

        private int FileMinute = 15;
        private int FileHeure = 0;
        private int FileSeconde = 0;
        private int FileSeuilPer = 10;

        private int SSRSMinute = 5;
        private int SSRSHeure = 0;
        private int SSRSSeconde = 0;
        private int SSRSFromDays = 1;
        private int SSRSFromHeure = 0;
        private int SSRSFromMinute = 0;

        private int BackupMinute = 0;
        private int BackupHeure = 1;
        private int BackupSeconde = 0;
        private int BackupFromJour = 0;
        private int BackupFromHeure = 12;
        private int BackupFromMinute = 0;
        private int BackupIsSystemDB = 1;


        private int daysHistoryCpu = 4000;
        private int daysHistoryDisk = 4000;
        private int daysHistoryFile = 4000;
        private int daysHistoryPle = 4000;

        private int tooltipSize = 12;
        private int tooltipMaxWidth = 650;

        private double _hauteurLigne = 20;
        private double _hauteurLigneMini = 6;

        List<KankuruChart.ConfigSpecInstance> _listeConfigSpecInstance = new List<KankuruChart.ConfigSpecInstance>();
        List<K_Dashboard_SauvegardeHistorique> _listeAHistoriser = new List<K_Dashboard_SauvegardeHistorique>();

        /// <summary>
        /// Maps an int key to a DateTime. Each instance load replaces all three maps with fresh
        /// ones from ToolBox, so any earlier entries held here are dropped.
        /// </summary>
        Dictionary<int, DateTime> ErrorDejaLue = new Dictionary<int,DateTime>();
        Dictionary<int, DateTime> JobDejaLue = new Dictionary<int,DateTime>();
        Dictionary<int, DateTime> SSRSDejaLue = new Dictionary<int, DateTime>();

        List<KankuruChart.PingLog> ping = new List<KankuruChart.PingLog>();
        #endregion Section variable / const / liste

        #region Constructuor
        /// <summary>
        /// Constructeur avec id content
        /// </summary>
        /// <param name="pContentId"></param>
        public Dashboard(string pContentId, bool pAuto = false)
        {
            // InitializeComponent must run before the loads because ChargerListeGroupe fills
            // ComboBoxGroupe and ChoixColonne walks dataGridConn.Columns, both created by it.
            // ChargerListeGroupe must run before ChargerListeInstance because the load thread
            // filters servers by the selected groups.
            _contentId = pContentId;
            this.InitializeComponent();
            ChargerListeGroupe(-1);
            ChargerConfiguration();
            ChargerConfigurationSpec();
            ChargerListeInstance();
            ChoixImages();
            ChoixColonne();
            UpdateDowntimeList();
            // The auto-start flag is stored here, after all loads have been started. The instance
            // load runs asynchronously and reads it on the UI thread once the grid is filled.
            isAutoStart = pAuto;
        }
        /// <summary>
        /// Constructeur avec groupe et id content
        /// </summary>
        /// <param name="pGroupe"></param>
        /// <param name="pContentId"></param>
        public Dashboard(int pGroupe, string pContentId)
        {
            // Same sequence as the other constructor, except that only pGroupe starts selected.
            // isAutoStart keeps its default false, so this path never starts monitoring on its
            // own.
            _contentId = pContentId;
            this.InitializeComponent();
            ChargerListeGroupe(pGroupe);
            ChargerConfiguration();
            ChargerConfigurationSpec();
            ChargerListeInstance();
            ChoixImages();
            ChoixColonne();
            UpdateDowntimeList();
        }
        #endregion Constructuor

        #region Chargement des listes
        /// <summary>
        /// A pGroupe of -1 selects every group, including the inserted "Default Group" row with id
        /// 0. Any other value selects only the row whose id equals it, so 0 selects just the
        /// default group. The ids found are added to ListeGroupesSelectionnes without clearing it
        /// first.
        /// </summary>
        public void ChargerListeGroupe(int pGroupe)
        {
            // The returned table must have id, name and checked columns, because assigning to a
            // column that does not exist throws.
            DataTable dtGroupe = ToolBox.ListeDesGroupesLibelle();
            DataRow dr = dtGroupe.NewRow();

            dr["id"] = 0;
            dr["name"] = "Default Group";
            // The loop below sets "checked" again on every row, this one included, so its final
            // value comes from the same rule applied there.
            if (pGroupe == -1 || pGroupe == 0)
            {
                dr["checked"] = "1";
            }
            else
            {
                dr["checked"] = "0";
            }

            // The row is inserted at index 0 so the default group heads the combo list.
            dtGroupe.Rows.InsertAt(dr, 0);
            ComboBoxGroupe.ItemsSource = dtGroupe.DefaultView;
            // For example, with pGroupe 3 only the row with id 3 ends "1" and its id is the only
            // one added. With -1 every row is "1" and every id is added.
            foreach (DataRow rConteneur in dtGroupe.Rows)
            {
                if (pGroupe == -1 || pGroupe== int.Parse(rConteneur["id"].ToString()))
                {
                    ListeGroupesSelectionnes.Add(int.Parse(rConteneur["id"].ToString()));
                    rConteneur["checked"] = "1";
                }
                else
                {
                    rConteneur["checked"] = "0";
                }
            }

            
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Each checkbox's Tag carries the group id. int.Parse throws if the Tag is not an
            // integer.
            int id = int.Parse((sender as CheckBox).Tag.ToString());
            // The Contains check keeps the list free of duplicates when a checkbox is checked
            // again.
            if (!ListeGroupesSelectionnes.Contains(id))
            {
                ListeGroupesSelectionnes.Add(id);
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            int id = int.Parse((sender as CheckBox).Tag.ToString());
            if (ListeGroupesSelectionnes.Contains(id))
            {
                ListeGroupesSelectionnes.Remove(id);
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            // The "Pause" tooltip is taken to mean the timers are running. They are stopped around
            // the reload and started again. ChargerListeInstance only starts a thread and returns,
            // so LancerTimer runs before the new rows reach the grid.
            if (BuGo.ToolTip.ToString()=="Pause")
            {
                StoperTimer();
                ChargerListeInstance();
                LancerTimer();
                return;
            }

            ChargerListeInstance();
        }

        public void ChargerListeInstance()
        {
            // The thread is registered under _contentId before it starts.
            Thread thLstInstance = new Thread(ChargerListeInstanceAsync);
            KankuruHelper.RegisterThread(thLstInstance, _contentId);
            thLstInstance.Start();

        }
        private void ChargerListeInstanceAsync()
        {
            // Both visibility changes and the grid hand-off are queued at Normal priority on the
            // same UI dispatcher, so they run in order and the spinner hides only after the new
            // table is bound.
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { busyAnimation.Visibility = Visibility.Visible; }));

            // A fresh table and instance list are built on every load and handed to the grid and
            // the checks only at the end. The grid therefore keeps showing the previous rows until
            // the new table is complete, and two loads at once never mix their rows.
            DataTable dtModel = new DataTable();
            // DataColumnCollection.Add with only a name creates string columns. Each check gets
            // statut, message, ordre, MAJ and NB columns. The error log, job and SSRS checks also
            // get a "Lu" and a "Context" column. This method fills only id, name, configSpec and
            // the three colours; the other columns are left empty.
            dtModel.Columns.Add("id");
            dtModel.Columns.Add("name");
            dtModel.Columns.Add("configSpec");
            dtModel.Columns.Add("couleur");
            dtModel.Columns.Add("couleurfade");
            dtModel.Columns.Add("couleurhigh");

            dtModel.Columns.Add("statutConectionStatus");
            dtModel.Columns.Add("messageConectionStatus");
            dtModel.Columns.Add("ordreConectionStatus");
            dtModel.Columns.Add("MAJConectionStatus");
            dtModel.Columns.Add("NBConectionStatus");

            dtModel.Columns.Add("statutErrorLog");
            dtModel.Columns.Add("messageErrorLog");
            dtModel.Columns.Add("messageErrorLogLu");
            dtModel.Columns.Add("ordreErrorLog");
            dtModel.Columns.Add("MAJErrorLog");
            dtModel.Columns.Add("NBErrorLog");
            dtModel.Columns.Add("MAJErrorLogContext");

            dtModel.Columns.Add("statutJobError");
            dtModel.Columns.Add("messageJobError");
            dtModel.Columns.Add("messageJobErrorLu");
            dtModel.Columns.Add("ordreJobError");
            dtModel.Columns.Add("MAJJobError");
            dtModel.Columns.Add("NBJobError");
            dtModel.Columns.Add("MAJJobErrorContext");

            dtModel.Columns.Add("statutLock");
            dtModel.Columns.Add("messageLock");
            dtModel.Columns.Add("ordreLock");
            dtModel.Columns.Add("MAJLock");
            dtModel.Columns.Add("NBLock");

            dtModel.Columns.Add("statutPLE");
            dtModel.Columns.Add("messagePLE");
            dtModel.Columns.Add("ordrePLE");
            dtModel.Columns.Add("MAJPLE");
            dtModel.Columns.Add("NBPLE");

            dtModel.Columns.Add("statutCPU");
            dtModel.Columns.Add("messageCPU");
            dtModel.Columns.Add("ordreCPU");
            dtModel.Columns.Add("MAJCPU");
            dtModel.Columns.Add("NBCPU");

            dtModel.Columns.Add("statutDisk");
            dtModel.Columns.Add("messageDisk");
            dtModel.Columns.Add("ordreDisk");
            dtModel.Columns.Add("MAJDisk");
            dtModel.Columns.Add("NBDisk");

            dtModel.Columns.Add("statutFile");
            dtModel.Columns.Add("messageFile");
            dtModel.Columns.Add("ordreFile");
            dtModel.Columns.Add("MAJFile");
            dtModel.Columns.Add("NBFile");

            dtModel.Columns.Add("statutSSRS");
            dtModel.Columns.Add("messageSSRS");
            dtModel.Columns.Add("messageSSRSLu");
            dtModel.Columns.Add("ordreSSRS");
            dtModel.Columns.Add("MAJSSRS");
            dtModel.Columns.Add("NBSSRS");
            dtModel.Columns.Add("MAJSSRSContext");

            dtModel.Columns.Add("statutBackup");
            dtModel.Columns.Add("messageBackup");
            dtModel.Columns.Add("ordreBackup");
            dtModel.Columns.Add("MAJBackup");
            dtModel.Columns.Add("NBBackup");

            dtModel.Columns.Add("tooltipSize");
            dtModel.Columns.Add("tooltipMaxWidth");

            // A local list that shadows the field. It is published only in the dispatcher callback
            // below.
            List<K_Instance> ListeDesInstances = new List<K_Instance>();

            // The server order from ListeDesServeurTrieGroupe is kept, so rows appear in that
            // order. Servers outside the selected groups are still constructed but add no rows.
            List<int> lstServ = ToolBox.ListeDesServeurTrieGroupe();
            foreach (int idServ in lstServ)
            {
                K_Serveur tmpServeur = new K_Serveur(idServ);
                if (ListeGroupesSelectionnes.Contains(tmpServeur.Groupe))
                {
                    Exception ex = null;
                    List<int> lstInst = tmpServeur.ListeDesInstance( out ex);
                    foreach (int idInst in lstInst)
                    {
                        K_Instance inst = new K_Instance(idInst);
                        ListeDesInstances.Add(inst);

                        DataRow nouvelleLigne = dtModel.NewRow();

                        nouvelleLigne["id"] = inst.Id;
                        // The display name is the server and instance names joined by a backslash,
                        // such as "SRV\INST".
                        nouvelleLigne["name"] = tmpServeur.Name + "\\" + inst.Name;
                        // When several config specs share this instance id, the last one decides.
                        // When none match, configSpec stays empty.
                        foreach (KankuruChart.ConfigSpecInstance cs in _listeConfigSpecInstance)
                        {
                            if (cs.instance == inst.Id)
                            {
                                if (cs.hasConf())
                                {
                                    nouvelleLigne["configSpec"] = "Visible";
                                }
                                else
                                {
                                    nouvelleLigne["configSpec"] = "Hidden";
                                }
                            }

                        }

                        K_Groupe tmpGroupe = new K_Groupe(tmpServeur.Groupe);
                        nouvelleLigne["couleur"] = tmpGroupe.Couleur;
                        string coulfade = string.Empty;
                        // The colour is treated as "#AARRGGBB", and Substring(3) drops the "#" and
                        // the alpha digits. For example, "#FF3366CC" gives the faded colour
                        // "#223366CC" and the highlight colour "#443366CC". A colour of three
                        // characters or fewer gives fully transparent "#00000000".
                        if (tmpGroupe.Couleur.Length > 3)
                        {
                            coulfade = "#22" + tmpGroupe.Couleur.Substring(3);
                        }
                        else
                        {
                            coulfade = "#00000000";
                        }
                        nouvelleLigne["couleurfade"] = coulfade;
                        string coulhigh = string.Empty;
                        if (tmpGroupe.Couleur.Length > 3)
                        {
                            coulhigh = "#44" + tmpGroupe.Couleur.Substring(3);
                        }
                        else
                        {
                            coulhigh = "#00000000";
                        }
                        nouvelleLigne["couleurhigh"] = coulhigh;


                        dtModel.Rows.Add(nouvelleLigne);
                    }
                }
            }
            // The already-read maps are fetched after the rows are built and are assigned from
            // this background thread, not through the dispatcher.
            ErrorDejaLue = ToolBox.GetDashboardErrorDejaLu();
            JobDejaLue = ToolBox.GetDashboardJobDejaLu();
            SSRSDejaLue = ToolBox.GetDashboardSSRSDejaLu();
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // These are the only places where the dtModel and ListeDesInstances fields are
                // set. dtModel stays null until the first load completes.
                this.dtModel = dtModel;
                this.ListeDesInstances = ListeDesInstances;
                dataGridConn.ItemsSource = dtModel.DefaultView;
                // Démarrage automatique : une seule fois, quand les instances sont chargées
                if (isAutoStart && isFirstCallForAutoStart)
                {
                    isFirstCallForAutoStart = false;
                    GoGoGo();
                }
            }));
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { busyAnimation.Visibility = Visibility.Collapsed; }));

        }
        #endregion Chargement des listes

        #region Images Colonnes
        /// <summary>
        /// Paths use the pack "/Assembly;component/..." form for WPF resources. pastilleLook 1 or 2
        /// swaps the ok, ko, ko2 and inactive images to another set. Any other value keeps the
        /// defaults, and the refresh image never changes. Both constructors call this after
        /// ChargerConfiguration, so it sees whatever pastilleLook holds by then.
        /// </summary>
        private void ChoixImages()
        {
            _imgRefresh = @"/NorriNix;component/Resources/refresh.png";
            _imgOk = @"/NorriNix;component/Resources/ok.png";
            _imgKo = @"/NorriNix;component/Resources/ko.png";
            _imgKo2 = @"/NorriNix;component/Resources/ko2.png";
            _imgInactif = @"/NorriNix;component/Resources/inactif.png";

            if (pastilleLook == 1)
            {
                _imgOk = @"/NorriNix;component/Resources/okorigine.png";
                _imgKo = @"/NorriNix;component/Resources/koorigine.png";
                _imgKo2 = @"/NorriNix;component/Resources/ko2origine.png";
                _imgInactif = @"/NorriNix;component/Resources/inactiforigine.png";
            }
            if (pastilleLook == 2)
            {
                _imgOk = @"/NorriNix;component/Resources/oksigna.png";
                _imgKo = @"/NorriNix;component/Resources/kosigna.png";
                _imgKo2 = @"/NorriNix;component/Resources/ko2signa.png";
                _imgInactif = @"/NorriNix;component/Resources/inactifsigna.png";
            }
        }
        private void ChoixColonne()
        {
            // Columns are matched by exact header text, so these strings must equal the headers
            // declared in the XAML. A column with another header keeps its current visibility.
            // Every column needs a non-null Header, or ToString throws.
            foreach (DataGridColumn dataGridColumn in dataGridConn.Columns)
            {
                // Visibility.Collapsed removes the column from the layout entirely, instead of
                // leaving an empty gap as Hidden would.
                if (dataGridColumn.Header.ToString() == "Is Alive")
                {
                    if (statutActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }
                if (dataGridColumn.Header.ToString() == "Sql Log")
                {
                    if (errorActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }

                if (dataGridColumn.Header.ToString() == "Job Log")
                {
                    if (jobActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }

                if (dataGridColumn.Header.ToString() == "Sessions")
                {
                    if (lockActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }

                if (dataGridColumn.Header.ToString() == "Page Life Expect.")
                {
                    if (pleActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }

                if (dataGridColumn.Header.ToString() == "CPU")
                {
                    if (cpuActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }

                if (dataGridColumn.Header.ToString() == "Disk Space")
                {
                    if (diskActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }

                if (dataGridColumn.Header.ToString() == "File Space")
                {
                    if (fileActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }

                // The Backup column is handled before SSRS Log here, but because each header is
                // tested independently on every column, the order of these tests does not matter.
                if (dataGridColumn.Header.ToString() == "Backup")
                {
                    if (backupActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }

                if (dataGridColumn.Header.ToString() == "SSRS Log")
                {
                    if (ssrsActif)
                    {
                        dataGridColumn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataGridColumn.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }        
        #endregion Images Colonnes
    }
}
