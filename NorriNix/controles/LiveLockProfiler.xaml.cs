/*
 * Shows blocking locks on the server instance chosen at construction, polled live. The Run/Pause
 * button starts a DispatcherTimer whose ticks start a worker thread that fetches a lock snapshot
 * and appends it to a growing history. The worker then rebuilds the filtered views from that whole
 * history. Widgets are redrawn on the UI thread only on every Nth load. State is shared between
 * the UI thread and the worker through instance fields, with the isLoading flag keeping ticks from
 * overlapping loads.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data;
using System.Threading;
using System.Windows.Input;
using Xceed.Wpf.AvalonDock.Layout;
using System.Windows.Threading;
using System.Windows.Media;
using KankuruLL;
using System.Windows.Controls.Primitives;
using KankuruChart;

namespace NorriNix.controles
{
    /// <summary>
    /// Live view of the blocking locks on the current instance.
    /// </summary>
    public partial class LiveLockProfiler : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Every snapshot fetched since the view was created is appended here, so the charts and
        /// grids cover the whole session and not only the last poll.
        /// </summary>
        private List<LockProfiler> listAllLocks = new List<LockProfiler>();
        private List<LockProfiler> listFilteredLocks = new List<LockProfiler>();
        private List<LockProfiler> listLocksWithoutNull = new List<LockProfiler>();
        /// <summary>
        /// Per snapshot date, the number of rows after filtering minus one; this feeds the history
        /// chart.
        /// </summary>
        private List<TempsEntier> listLockCountHistory;
        private List<LibelleDecimal> listLocksByDb;
        DataTable dt;
        DataTable dtBlockingQuery;
        DataTable dtBlockedQuery;

        private DateTime startDate = DateTime.MinValue;
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        string _contentId;
        DispatcherTimer dispatcherTimer;
        bool isLoading;

        /// <summary>
        /// Modulus applied to refreshCount: with 3, the UI is redrawn after loads 3, 6, 9 and so
        /// on.
        /// </summary>
        int kankuruStressLevel = 3;
        /// <summary>
        /// Timer interval in seconds.
        /// </summary>
        int serverStressLevel = 1;

        Thread tTime1;

        int refreshCount = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="LiveLockProfiler"/> class.
        /// </summary>
        public LiveLockProfiler(string pContentId)
        {
            // Required to initialize variables
            InitializeComponent();
            // Server and instance are read once here, so later changes to the context do not
            // redirect this view.
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
            _contentId = pContentId;
            InitChart();
        }

        /// <summary>
        /// Adds a bottom date-time axis with hourly intervals and zoom and manipulation turned off.
        /// </summary>
        void InitChart()
        {
            OxyPlot.Wpf.DateTimeAxis dateTimeAxis = new OxyPlot.Wpf.DateTimeAxis();
            dateTimeAxis.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            dateTimeAxis.Position = OxyPlot.AxisPosition.Bottom;
            dateTimeAxis.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            dateTimeAxis.FontSize = 10;
            dateTimeAxis.IsManipulationEnabled = false;
            dateTimeAxis.IsZoomEnabled = false;
            chart1.Axes.Add(dateTimeAxis);
        }

        private void BuGo_Click(object sender, RoutedEventArgs e)
        {
            System.Drawing.Bitmap bitmap;
            Image image;
            // The tooltip text doubles as the running/paused state: "Run" means the view is
            // currently paused.
            if (BuGo.ToolTip.ToString() == "Run")
            {
                // startDate is set only on the first start, so after a pause the label still shows
                // the range from the first run.
                if (startDate == DateTime.MinValue)
                {
                    startDate = DateTime.Now;
                }

                // The first load starts at once instead of waiting for the first timer tick.
                tTime1 = new Thread(new ThreadStart(AsyncChargerGrid));
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();

                bitmap = Properties.Resources.pause;
                image = new Image();
                image.Source = KankuruHelper.loadBitmap(bitmap);
                BuGo.Content = image;
                BuGo.ToolTip = "Pause";

                busyAnimation.Visibility = Visibility.Visible;

                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                dispatcherTimer.Interval = new TimeSpan(0, 0, serverStressLevel);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);

                dispatcherTimer.Start();
            }
            else
            {
                // An aborted load reaches AsyncChargerGrid's catch as a ThreadAbortException,
                // which is not shown to the user.
                if (tTime1.IsAlive)
                {
                    tTime1.Abort();
                }

                StoperTimer();

                bitmap = Properties.Resources.lecture;
                image = new Image();
                image.Source = KankuruHelper.loadBitmap(bitmap);
                BuGo.Content = image;
                BuGo.ToolTip = "Run";

                busyAnimation.Visibility = Visibility.Hidden;

            }

        }

        /// <summary>
        /// Runs on the UI thread.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Once the sheet is closed, the timer stops itself.
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }


            // A tick is skipped while a load is still running, so slow queries never stack up
            // worker threads.
            if (!isLoading)
            {
                // The filter text is copied here on the UI thread because the worker cannot read
                // the TextBox.
                databaseFilter = TxtDatabaseFilter.Text;
                tTime1 = new Thread(new ThreadStart(AsyncChargerGrid));
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
            }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Acts only when the timer is enabled, so calling it twice unregisters the timer once.
        /// </summary>
        void StoperTimer()
        {
            if (dispatcherTimer != null)
            {
                if (dispatcherTimer.IsEnabled)
                {
                    dispatcherTimer.IsEnabled = false;
                    dispatcherTimer.Stop();
                    KankuruHelper.UnregisterDispatcherTimer(dispatcherTimer);
                }
            }
        }

        private void SliderKankuruStress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is negated, e.g. a slider at -3 gives a redraw every third load.
            kankuruStressLevel = Convert.ToInt32(SliderKankuruStress.Value) * -1;
        }

        private void SliderServerStress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Negated the same way; a running timer takes the new interval at once.
            serverStressLevel = Convert.ToInt32(SliderServerStress.Value) * -1;
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Interval = new TimeSpan(0, 0, serverStressLevel);
            }
        }

        /// <summary>
        /// Runs on the worker thread. The fetch and the recompute are inside the try. Both the
        /// error dialog and the redraw are marshalled to the dispatcher.
        /// </summary>
        void AsyncChargerGrid()
        {
            isLoading = true;
            refreshCount++;
            try
            {
                _chargerGrid();
                ComputeData();
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    if (ex.GetType().Name != "ThreadAbortException")
                    {
                        ExceptionBox exceptionBox = new ExceptionBox(ex, false);
                        exceptionBox.ShowDialog();
                    }
                }));
            }

            // isLoading is cleared only in this UI-thread callback, after any redraw, so the next
            // tick cannot start before the previous load is fully handled.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                if (refreshCount % kankuruStressLevel == 0)
                {
                    RefreshUi();
                }
                isLoading = false;
            }));
        }

        /// <summary>
        /// Recomputes right away only while paused; while running, the next tick picks up the text
        /// itself.
        /// </summary>
        private void TxtDatabaseFilter_LostFocus(object sender, RoutedEventArgs e)
        {
            if (dispatcherTimer != null)
            {
                if (!dispatcherTimer.IsEnabled)
                {
                    databaseFilter = TxtDatabaseFilter.Text;
                    ComputeData();
                    RefreshUi();
                }
            }
        }

        string databaseFilter = string.Empty;

        /// <summary>
        /// Only stores the flag; it takes effect at the next ComputeData.
        /// </summary>
        private void CBOnlyTopLevelLock_Checked(object sender, RoutedEventArgs e)
        {
            isTopLevelLockOnly = CBOnlyTopLevelLock.IsChecked.Value;
        }

        bool isTopLevelLockOnly = false;

        void ComputeData()
        {
            // Rows without a blocked session pass both filters, so a snapshot date stays in the
            // history even when none of its locks match.
            if (string.IsNullOrEmpty(databaseFilter))
            {
                listFilteredLocks = listAllLocks.ToList();
            }
            else
            {
                listFilteredLocks = listAllLocks.Where(d => d.blockedSession == null || string.Equals(d.blockedSession.Database, databaseFilter, StringComparison.InvariantCultureIgnoreCase)).ToList();
            }

            if (isTopLevelLockOnly)
            {
                // Keeps locks whose blocker is not itself blocked (BlockingSessionId 0), i.e. the
                // head of each blocking chain.
                listFilteredLocks = listFilteredLocks.Where(d => d.blockingSession == null || (d.blockingSession != null && d.blockingSession.BlockingSessionId == 0)).ToList();
            }

            // Counts are per profilerDate with one subtracted, e.g. a date with 4 rows charts 3.
            listLockCountHistory = listFilteredLocks
            .GroupBy(g => g.profilerDate)
            .Select(s => new TempsEntier { datemaj = s.First().profilerDate, valeur = s.Count() - 1 }).ToList();

            // Only rows with a blocked session feed the grids and per-database aggregates below;
            // they also read blockingSession on those rows.
            listLocksWithoutNull = listFilteredLocks.Where(w => w.blockedSession != null).ToList();

            // Duration is multiplied by 1000 to fill the millisecond columns; rows are listed
            // newest first.
            dt = KankuruHelper.ToDataTable(listLocksWithoutNull.Select(r => new
            {
                Registered_At = r.profilerDate
                ,Blocked_SessionId = r.blockedSession.SessionId
                ,Blocking_SessionId = r.blockingSession.SessionId
                ,Blocked_Database = r.blockedSession.Database
                ,Blocking_Database = r.blockingSession.Database
                ,Blocked_LoginName = r.blockedSession.LoginName
                ,Blocking_LoginName = r.blockingSession.LoginName
                ,Blocked_HostName = r.blockedSession.HostName
                ,Blocking_HostName = r.blockingSession.HostName
                ,Blocked_ProgramName = r.blockedSession.ProgramName
                ,Blocking_ProgramName = r.blockingSession.ProgramName
                ,Blocked_ClientInterface = r.blockedSession.ClientInterfaceName
                ,Blocking_ClientInterface = r.blockingSession.ClientInterfaceName
                ,Blocked_CommandTime_Milisec = r.blockedSession.Duration * 1000
                ,Blocking_CommandTime_Milisec = r.blockingSession.Duration * 1000
                ,Blocked_LogonTime = r.blockedSession.StartTime
                ,Blocking_LogonTime = r.blockingSession.StartTime
                ,Blocked_Command = r.blockedSession.Command
                ,Blocking_Command = r.blockingSession.Command
                ,Blocked_CPUTime = r.blockedSession.Cpu
                ,Blocking_CPUTime = r.blockingSession.Cpu
                ,PhysicalIo_Logical_Reads = r.blockedSession.Reads
                ,PhysicalIo_Logical_Writes = r.blockedSession.Writes
                ,Blocked_Query = r.blockedSession.Query
                ,Blocking_Query = r.blockingSession.Query
                ,BlockingSessionId = r.blockingSession.BlockingSessionId
            }).ToList().OrderByDescending(t => t.Registered_At));

            // The 8 databases with the most blocked rows across the whole history.
            listLocksByDb = listLocksWithoutNull
            .GroupBy(l => l.blockedSession.Database)
            .Select(cl => new LibelleDecimal
            {
                libelle = cl.First().blockedSession.Database,
                valeur = (decimal)cl.Count(),
            }).OrderByDescending(o => o.valeur).Take(8).ToList();


            // Top 50 blocking statements, grouped on the database and query pair.
            dtBlockingQuery = KankuruHelper.ToDataTable(listLocksWithoutNull
                .GroupBy(l => new { l.blockingSession.Database, l.blockingSession.Query })
                .Select(cl => new BlockingQuery
                {
                    Count = cl.Count(),
                    Database = cl.First().blockingSession.Database,
                    Query = cl.First().blockingSession.Query
                }).OrderByDescending(o => o.Count).Take(50).ToList());


            // Same aggregation on the blocked side, reusing the BlockingQuery row type.
            dtBlockedQuery = KankuruHelper.ToDataTable(listLocksWithoutNull
                .GroupBy(l => new { l.blockedSession.Database, l.blockedSession.Query })
                .Select(cl => new BlockingQuery
                {
                    Count = cl.Count(),
                    Database = cl.First().blockedSession.Database,
                    Query = cl.First().blockedSession.Query
                }).OrderByDescending(o => o.Count).Take(50).ToList());

        }

        /// <summary>
        /// Touches WPF controls, so it must run on the UI thread; it only pushes the data last
        /// built by ComputeData.
        /// </summary>
        void RefreshUi()
        {

            kdg.dt = dt;

            kdgBlockingQuery.dt = dtBlockingQuery;
            kdgBlockedQuery.dt = dtBlockedQuery;

            MyGraph1.ItemsSource = listLockCountHistory.Select(r => new
            {
                Datemaj = r.datemaj,
                Valeur = r.valeur
            }).ToList();

            SerieByDb.ItemsSource = listLocksByDb;

            // The range runs from the first start to now and includes paused periods.
            LabelRefresh.Content = string.Format("Locks from {0} to {1}", startDate.ToString("dd/MM/yyyy HH:mm:ss"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Called on the worker thread.
        /// </summary>
        List<LockProfiler> _chargerGrid()
        {

            Exception _ex = null;
            K_Serveur ks = new K_Serveur(_contexteServer);

            // Errors come back through the out parameter rather than as a thrown exception.
            List<LockProfiler> r = new K_Instance(_contexteInstance, ks.Id).GetLiveLockProfiler(out _ex);

            // Rows are appended even when an error was reported, and ComputeData still runs on the
            // combined history.
            listAllLocks.AddRange(r);

            if (_ex != null)
            {
                // The error dialog is posted to the UI thread; the load goes on without waiting
                // for it.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    ExceptionBox exceptionBox = new ExceptionBox(_ex, false);

                    exceptionBox.ShowDialog();
                }));
            }

            return r;
        }
    }


}
