/*
 * Samples live wait statistics for the instance chosen in the current context and shows how they
 * changed, in a grid and in four top-eight doughnut charts. The Run button builds the ignore list,
 * takes one sample on a worker thread and starts a DispatcherTimer that takes another sample on
 * each tick while none is loading. Each sample goes through AsyncChargerGrid: the first becomes
 * the baseline in listStart, later ones are diffed against it into listDiff, and the display is
 * then updated back on the UI thread. With RadioStart checked, the figures cover everything since
 * the first sample; otherwise the baseline moves to each new sample, so they cover only the last
 * interval. Pause aborts the worker and stops the timer.
 */
using KankuruChart;
using KankuruLL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorriNix.controles
{
    public partial class LiveWaitProfiler : System.Windows.Controls.UserControl
    {
        #region Variable & Property

        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// Baseline sample that later samples are subtracted from; set by the first sample and, in
        /// interval mode, replaced by every new sample.
        /// </summary>
        private List<WaitProfiler> listStart = null;
        /// <summary>
        /// Latest sample, compared against listStart.
        /// </summary>
        private List<WaitProfiler> listNow = null;
        /// <summary>
        /// Per-wait-type increase between listStart and listNow; stays null until a second sample
        /// exists, so the grid and charts stay empty after the first one.
        /// </summary>
        private List<WaitProfiler> listDiff = null;
        /// <summary>
        /// Created again on each Run and stopped through StoperTimer, which also unregisters it
        /// from KankuruHelper.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        private string _contentId = string.Empty;
        /// <summary>
        /// True from the start of a sample until its UI update has run; the timer tick reads it to
        /// avoid starting overlapping samples.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Always held as three colon-separated parts, H:M:S, because the parsing code indexes
        /// parts 0 to 2 directly.
        /// </summary>
        private string _waitForDelay = "00:00:10";
        /// <summary>
        /// Worker thread of the current sample; Pause aborts it if it is still running.
        /// </summary>
        private Thread tTime1 = null;
        /// <summary>
        /// Quoted, comma-separated list of the checked wait types, passed to GetLiveWaitProfiler;
        /// built only when Run is pressed.
        /// </summary>
        private StringBuilder sbIgnore = null;
        private List<WaitTypeIgnoreList> _listeIgnore = new List<WaitTypeIgnoreList>();

        /// <summary>
        /// Start of the period shown in LabelRefresh.
        /// </summary>
        private DateTime startDate = DateTime.MinValue;
        /// <summary>
        /// Time the previous UI update finished; in interval mode it becomes the new start of the
        /// period.
        /// </summary>
        private DateTime previousDate = DateTime.MinValue;
        /// <summary>
        /// Copy of RadioStart, read on the UI thread in each tick so the worker thread never
        /// touches the control.
        /// </summary>
        private bool fromStart = true;

        #endregion Variable

        public LiveWaitProfiler(string pContentId)
        {
            InitializeComponent();

            // Must follow InitializeComponent because it binds ComboBoxIgnoreWait, which only
            // exists once the XAML is loaded.
            ChargerListeIgnore();
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
            _contentId = pContentId;
        }

        /// <summary>
        /// Runs on a worker thread, so every control access is sent through a Dispatcher. It takes
        /// one sample, turns it into either the baseline or a diff, then queues the UI update, and
        /// that update clears isLoading.
        /// </summary>
        private void AsyncChargerGrid()
        {
            isLoading = true;
            // BeginInvoke is needed because this method does not run on the UI thread.
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate { busyAnimation.Visibility = Visibility.Visible; }));
            List<WaitProfiler> listNext = null;
            try
            {
                listNext = _chargerGrid();
                // No baseline yet: this sample becomes the reference and nothing is diffed, so
                // only the label changes on this pass.
                if (listStart == null)
                {
                    startDate = DateTime.Now;
                    listStart = listNext;
                }
                else
                {
                    listNow = listNext;
                    // Left join of the new sample onto the baseline by WaitType. A type missing
                    // from the baseline keeps its full values, and rows whose Count did not grow
                    // are dropped. Example: baseline Count 100, Wait 500; now Count 130, Wait 800;
                    // the row shows Count 30 and Wait 300. If Count stays at 100, the row is left
                    // out even when Wait changed.
                    listDiff = (from row1 in listNow
                                join row2 in listStart on row1.WaitType equals row2.WaitType into lj
                                from p in lj.DefaultIfEmpty()
                                where row1.Count - (p == null ? 0 : p.Count) > 0
                                select new WaitProfiler
                                {
                                    WaitType = row1.WaitType,
                                    Category = row1.Category,
                                    Wait = row1.Wait - (p == null ? 0 : p.Wait),
                                    Signal = row1.Signal - (p == null ? 0 : p.Signal),
                                    Resource = row1.Resource - (p == null ? 0 : p.Resource),
                                    Count = row1.Count - (p == null ? 0 : p.Count),
                                    Description = row1.Description
                                }).ToList();
                }
                // Interval mode: the next diff starts from this sample, and the period starts at
                // the end of the previous refresh. For example, with a 10-second delay, each
                // refresh shows only the waits of roughly the last 10 seconds.
                if (!fromStart)
                {
                    startDate = previousDate;
                    listStart = listNext;
                }
            }
            catch (Exception ex)
            {
                // Pause aborts this thread with Thread.Abort, so a ThreadAbortException is
                // expected and is not shown to the user.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                {
                    if (ex.GetType().Name != "ThreadAbortException")
                    {
                        ExceptionBox exbox = new ExceptionBox(ex, false);
                        exbox.ShowDialog();
                    }
                }));
            }

            // Queued even when sampling failed, so the label, the busy animation and isLoading are
            // still updated; any earlier listDiff is shown again.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                if (listDiff != null)
                {
                    // The grid shows every diffed row, with the largest Wait first.
                    kdg.dt = KankuruHelper.ToDataTable((from r in listDiff
                                                        select new
                                                        {
                                                            r.WaitType,
                                                            r.Category,
                                                            r.Wait,
                                                            r.Resource,
                                                            r.Signal,
                                                            r.Count,
                                                            r.Description
                                                        }).ToList().OrderByDescending(t => t.Wait));

                    // Each chart keeps at most eight slices, the largest first. Grouping sums the
                    // rows that share a label, and only positive values are kept, since a doughnut
                    // cannot show zero or negative shares.
                    SerieWait.ItemsSource = (from c in listDiff
                                             where c.Wait > 0
                                             group c by c.WaitType into cl
                                             select new LibelleDecimal { libelle = cl.First().WaitType, valeur = cl.Sum(c => c.Wait) }
                                       into o orderby o.valeur descending
                                             select o)
                                         .Take(8).ToList();
                    SerieCount.ItemsSource = (from c in listDiff
                                              where c.Count > 0
                                              group c by c.WaitType into cl
                                              select new LibelleDecimal { libelle = cl.First().WaitType, valeur = cl.Sum(c => c.Count) }
                                       into o orderby o.valeur descending
                                              select o)
                                         .Take(8).ToList();
                    // This chart groups by Category, not by wait type, so each slice is the summed
                    // Wait of all types in one category.
                    SerieCategory.ItemsSource = (from c in listDiff
                                                 where c.Wait > 0
                                                 group c by c.Category into cl
                                                 select new LibelleDecimal { libelle = cl.First().Category, valeur = cl.Sum(c => c.Wait) }
                                       into o orderby o.valeur descending
                                                 select o)
                                         .Take(8).ToList();
                    SerieSignal.ItemsSource = (from c in listDiff
                                               where c.Signal > 0
                                               group c by c.WaitType into cl
                                               select new LibelleDecimal { libelle = cl.First().WaitType, valeur = cl.Sum(c => c.Signal) }
                                       into o orderby o.valeur descending
                                               select o)
                                         .Take(8).ToList();
                }
                // In cumulative mode startDate stays at the first sample; in interval mode it is
                // the end of the previous refresh.
                LabelRefresh.Content = string.Format("Stats from {0} to {1}", startDate.ToString("dd/MM/yyyy HH:mm:ss"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                previousDate = DateTime.Now;
                busyAnimation.Visibility = Visibility.Hidden;
                // Cleared only after the display has been updated, so the next tick cannot start a
                // new sample while this one is still being drawn.
                isLoading = false;
            }));
        }

        /// <summary>
        /// Builds the server and instance objects from the context names and asks for the current
        /// wait figures, excluding the types in sbIgnore. An error comes back through the out
        /// parameter rather than as a throw; it is shown on the UI thread and the list is returned
        /// anyway.
        /// </summary>
        private List<WaitProfiler> _chargerGrid()
        {
            Exception _ex = null;
            K_Serveur serveur = new K_Serveur(_contexteServer);
            K_Instance instance = new K_Instance(_contexteInstance, serveur.Id);
            List<WaitProfiler> list = instance.GetLiveWaitProfiler(out _ex, sbIgnore);

            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                {
                    ExceptionBox exbox = new ExceptionBox(_ex, false);
                    exbox.ShowDialog();
                }));
            }
            return list;
        }

        /// <summary>
        /// Rebuilds sbIgnore from the checked items. The trailing empty literal keeps the text
        /// valid when nothing or only some items are checked. For example, A and B checked give
        /// 'A', 'B', '' and nothing checked gives ''. Check-box changes take effect only on the
        /// next Run.
        /// </summary>
        private void GetListeWaitTypeIgnore()
        {
            sbIgnore = new StringBuilder();
            foreach (var c in ComboBoxIgnoreWait.Items)
            {
                WaitTypeIgnoreList ch = c as WaitTypeIgnoreList;
                if (ch != null)
                {
                    if (ch.IsChecked)
                    {
                        sbIgnore.Append("'" + ch.WaitType + "', ");
                    }
                }
            }
            sbIgnore.Append("''");
        }

        /// <summary>
        /// Keeps the four charts in step. The slice clicked in one chart is selected in every chart
        /// that has a slice with the same label. List.Find returns null where no label matches,
        /// which clears that chart's selection; for example, a wait type never matches a category
        /// name.
        /// </summary>
        private void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var serieSender = sender as De.TorstenMandelkow.MetroChart.DoughnutChart;
            var item = serieSender.SelectedItem as LibelleDecimal;
            if (item != null)
            {
                ChartCount.SelectedItem = (ChartCount.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == item.libelle);
                ChartCategory.SelectedItem = (ChartCategory.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == item.libelle);
                ChartSignal.SelectedItem = (ChartSignal.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == item.libelle);
                ChartWait.SelectedItem = (ChartWait.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == item.libelle);
            }
        }

        #region Action

        /// <summary>
        /// The tooltip text doubles as the state: "Run" starts sampling and "Pause" stops it.
        /// </summary>
        private void BuGo_Click(object sender, RoutedEventArgs e)
        {
            if (BuGo.ToolTip.ToString() == "Run")
            {
                GetListeWaitTypeIgnore();
                // The first sample is taken at once; the timer only adds the later ones.
                tTime1 = new Thread(AsyncChargerGrid);
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
                System.Drawing.Bitmap img = Properties.Resources.pause;
                System.Windows.Controls.Image im = new System.Windows.Controls.Image();
                im.Source = KankuruHelper.loadBitmap(img);
                BuGo.Content = im;
                BuGo.ToolTip = "Pause";

                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                // _waitForDelay is always three parts here. The default 00:00:10 gives a 10-second
                // interval.
                var vals = _waitForDelay.Split(':');
                var Hours = int.Parse(vals[0]);
                var Minutes = int.Parse(vals[1]);
                var Seconds = int.Parse(vals[2]);
                dispatcherTimer.Interval = new TimeSpan(Hours, Minutes, Seconds);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);
                dispatcherTimer.Start();
            }
            else
            {
                // Aborting ends the sample in progress; its pending UI update, if already queued,
                // may still run.
                if (tTime1.IsAlive)
                {
                    tTime1.Abort();
                }
                StoperTimer();
                busyAnimation.Visibility = Visibility.Hidden;
                System.Drawing.Bitmap img = Properties.Resources.lecture;
                System.Windows.Controls.Image im = new System.Windows.Controls.Image();
                im.Source = KankuruHelper.loadBitmap(img);
                BuGo.Content = im;
                BuGo.ToolTip = "Run";
            }
        }

        /// <summary>
        /// Stops the timer once the sheet that hosts this control is closed. Otherwise it starts a
        /// new sample, unless the previous one is still loading, in which case this tick is simply
        /// skipped.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
            }
            else
            {
                if (!isLoading)
                {
                    // Read here on the UI thread because the worker thread may not access WPF
                    // controls.
                    fromStart = RadioStart.IsChecked.Value;
                    tTime1 = new Thread(AsyncChargerGrid);
                    KankuruHelper.RegisterThread(tTime1, _contentId);
                    tTime1.Start();
                }
                // Asks WPF to re-evaluate command CanExecute states after each tick.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Does nothing when there is no timer or it is already stopped, so calling it from both
        /// Pause and the tick is harmless.
        /// </summary>
        private void StoperTimer()
        {
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.IsEnabled = false;
                dispatcherTimer.Stop();
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimer);
            }

        }

        private void TxtWaitForDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            // Accepts S, M:S or H:M:S, with hours 0 to 23 and minutes and seconds 0 to 59, each
            // one or two digits.
            Regex regularExpression = new Regex("^(?:(?:([01]?\\d|2[0-3]):)?([0-5]?\\d):)?([0-5]?\\d)$");
            if (regularExpression.IsMatch(TxtWaitForDelay.Text))
            {
                _waitForDelay = TxtWaitForDelay.Text;
                // Left-pads missing parts with 0 so the text always has three parts: 5 becomes
                // 0:0:5 and 1:30 becomes 0:1:30.
                while (_waitForDelay.Split(':').Length < 3)
                {
                    _waitForDelay = "0:" + _waitForDelay;
                }
            }
            else
            {
                ExceptionBox exbox = new ExceptionBox(new Exception("Wait for delay format not valid"), true);
                exbox.ShowDialog();
                // An invalid entry keeps the previous delay.
                return;
            }
            // A running timer picks up the new interval right away and its countdown restarts from
            // now; a stopped timer gets it on the next Run.
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                var vals = _waitForDelay.Split(':');
                var Hours = int.Parse(vals[0]);
                var Minutes = int.Parse(vals[1]);
                var Seconds = int.Parse(vals[2]);
                dispatcherTimer.Interval = new TimeSpan(Hours, Minutes, Seconds);

                dispatcherTimer.Stop();
                dispatcherTimer.Start();
            }
        }

        #endregion Action

        #region ListeIgnore

        /// <summary>
        /// Fills the default ignore list with every item checked, then binds it to the combo box.
        /// The guard keeps the items from being added twice if this is called again.
        /// </summary>
        private void ChargerListeIgnore()
        {
            if (_listeIgnore.Count > 0)
            {
                return;
            }

            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_EVENTHANDLER", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_RECEIVE_WAITFOR", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_TASK_STOP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_TO_FLUSH", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_TRANSMITTER", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CHECKPOINT_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CHKPT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CHKPT CLR_AUTO_EVENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CLR_AUTO_EVENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CLR_MANUAL_EVENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CLR_SEMAPHORE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DBMIRROR_DBM_EVENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DBMIRROR_EVENTS_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DBMIRROR_WORKER_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DBMIRRORING_CMD", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DIRTY_PAGE_POLL", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DISPATCHER_QUEUE_SEMAPHORE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "EXECSYNC", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "EXECSYNC FSAGENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "FSAGENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "FT_IFTS_SCHEDULER_IDLE_WAIT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "FT_IFTSHC_MUTEX", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_CLUSAPI_CALL", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_FILESTREAM_IOMGR_IOCOMPLETIO", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_FILESTREAM_IOMGR_IOCOMPLETION", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_LOGCAPTURE_WAIT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_NOTIFICATION_DEQUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_TIMER_TASK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_WORK_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "KSOURCE_WAKEUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "LAZYWRITER_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "LOGMGR_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "MEMORY_ALLOCATION_EXT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "ONDEMAND_TASK_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "PREEMPTIVE_XE_GETTARGETSTATE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "PWAIT_ALL_COMPONENTS_INITIALIZED", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "PWAIT_DIRECTLOGCONSUMER_GETNEXT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "QDS_PERSIST_TASK_MAIN_LOOP_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "QDS_ASYNC_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "QDS_CLEANUP_STALE_QUERIES_TASK_MAIN_LOOP_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "QDS_SHUTDOWN_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "REDO_THREAD_PENDING_WORK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "REQUEST_FOR_DEADLOCK_SEARCH", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "RESOURCE_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SERVER_IDLE_CHECK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_BPOOL_FLUSH", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_DBSTARTUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_DCOMSTARTUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_MASTERDBREADY", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_MASTERMDREADY", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_MASTERUPGRADED", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_MSDBSTARTUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_SYSTEMTASK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_TASK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_TEMPDBSTARTUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SNI_HTTP_ACCEPT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SP_SERVER_DIAGNOSTICS_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SQLTRACE_BUFFER_FLUSH", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SQLTRACE_INCREMENTAL_FLUSH_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SQLTRACE_WAIT_ENTRIES", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_FOR_RESULTS", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAITFOR", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAITFOR_TASKSHUTDOW", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAITFOR_TASKSHUTDOWN", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_XTP_RECOVERY", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_XTP_HOST_WAIT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_XTP_OFFLINE_CKPT_NEW_LOG", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_XTP_CKPT_CLOSE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "XE_DISPATCHER_JOI", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "XE_DISPATCHER_WAIT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "XE_TIMER_EVENT", IsChecked = true });
            ComboBoxIgnoreWait.ItemsSource = _listeIgnore;
        }

        /// <summary>
        /// Changes only the flags on the bound items; Items.Refresh redraws the list from them. The
        /// new choice reaches the query only on the next Run.
        /// </summary>
        private void BuCheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in ComboBoxIgnoreWait.Items)
            {
                WaitTypeIgnoreList ch = c as WaitTypeIgnoreList;
                if (ch != null)
                {
                    ch.IsChecked = true;
                }
            }
            ComboBoxIgnoreWait.Items.Refresh();
        }

        /// <summary>
        /// Same as BuCheckAll_Click but clears every flag, so the next Run sends only the empty
        /// literal and no wait type is excluded.
        /// </summary>
        private void BuUnCheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in ComboBoxIgnoreWait.Items)
            {
                WaitTypeIgnoreList ch = c as WaitTypeIgnoreList;
                if (ch != null)
                {
                    ch.IsChecked = false;
                }
            }
            ComboBoxIgnoreWait.Items.Refresh();
        }

        #endregion ListeIgnore
    }
}
