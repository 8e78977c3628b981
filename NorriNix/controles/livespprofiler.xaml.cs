/*
 * Shows a live, periodically refreshed profile of stored procedure activity on the server and
 * instance read from MyContext. The Run/Pause button starts a DispatcherTimer. On each tick,
 * unless a load is still running, a background thread takes a snapshot through K_Instance,
 * compares it with a baseline snapshot and posts the per-object deltas to the UI thread for the
 * grid and four doughnut charts. The fields listStart, listDiff, startDate, previousDate,
 * isLoading and fromStart are shared between the UI thread and these worker threads. The radio
 * choice decides whether the baseline stays at the first snapshot or moves to each new one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using KankuruChart;
using KankuruLL;
using System.Threading;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock.Layout;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Windows.Media.Animation;
using De.TorstenMandelkow.MetroChart;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour livespprofiler.xaml
    /// </summary>
    public partial class LiveSPProfiler : UserControl
    {
        /// <summary>
        /// Server and instance names are read once in the constructor and used by _chargerGrid on
        /// every load.
        /// </summary>
        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;

        /// <summary>
        /// Baseline snapshot, null until the first load. That first load only stores it and leaves
        /// listDiff null, so the grid and charts stay empty until the second load.
        /// </summary>
        private List<SPProfiler2> listStart;
        private List<SPProfiler2> listNow;
        /// <summary>
        /// Last computed per-object delta, kept between loads; the UI update reuses it when a later
        /// load fails.
        /// </summary>
        private List<SPProfiler2> listDiff;

        DispatcherTimer dispatcherTimer;

        string _contentId = string.Empty;
        /// <summary>
        /// Timer interval as [[h:]m:]s text. It is parsed when Run builds the timer and checked
        /// when the text box loses focus; the default gives ten seconds.
        /// </summary>
        string _waitForDelay = "00:00:10";
        /// <summary>
        /// Start of the period shown in the refresh label.
        /// </summary>
        DateTime startDate = DateTime.MinValue;
        /// <summary>
        /// Time of the last UI refresh; it becomes the start of the next period when not counting
        /// from start.
        /// </summary>
        DateTime previousDate = DateTime.MinValue;
        /// <summary>
        /// Set by the worker when it begins and cleared only at the end of its UI update, so ticks
        /// skip while a load is running.
        /// </summary>
        bool isLoading = false;
        /// <summary>
        /// Copied from RadioStart on each tick; it starts true, so the first Run keeps its first
        /// snapshot as the baseline.
        /// </summary>
        bool fromStart = true;

        public LiveSPProfiler(string pContentId)
        {
            InitializeComponent();

            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
            _contentId = pContentId;
        }

        /// <summary>
        /// Latest worker thread; Pause aborts it if it is still alive.
        /// </summary>
        Thread tTime1;

        /// <summary>
        /// Runs on a worker thread and touches controls only through Dispatcher.BeginInvoke.
        /// </summary>
        private void AsyncChargerGrid()
        {
            isLoading = true;

            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(
            () =>
            {
                busyAnimation.Visibility = System.Windows.Visibility.Visible;
            }));

            List<SPProfiler2> now = null;
            try
            {
                now = _chargerGrid();

                //toutes les lignes pour le starttime
                if (listStart == null)
                {
                    startDate = DateTime.Now;
                    listStart = now;
                }
                else
                {
                    // The left join on (DatabaseId, ObjectId) counts objects absent from the
                    // baseline in full. Only rows whose execution count grew are kept, so every
                    // listDiff row has ExecutionCount above zero. For example, a baseline of 100
                    // executions and 5000 CPU, followed by 130 and 8000 now, gives 30 and 3000.
                    listNow = now;

                    //les nouvelles lignes + diff des lignes des listes
                    listDiff = (from row1 in listNow
                                join row2 in listStart
                                on new { row1.DatabaseId, row1.ObjectId } equals
                                   new { row2.DatabaseId, row2.ObjectId } into lj
                                from p in lj.DefaultIfEmpty()
                                where row1.ExecutionCount - (p == null ? 0 : p.ExecutionCount) > 0
                                select new SPProfiler2()
                                {
                                    // Empty names fall back to the numeric id text, so grouping
                                    // and display always have a label.
                                    ObjectId = row1.ObjectId,
                                    ObjectName = (row1.ObjectName != string.Empty ? row1.ObjectName : row1.ObjectId.ToString()),
                                    DatabaseId = row1.DatabaseId,
                                    DbName = (row1.DbName != string.Empty ? row1.DbName : row1.DatabaseId.ToString()),
                                    Cpu = row1.Cpu - (p == null ? 0 : p.Cpu),
                                    ElapsedTime = row1.ElapsedTime - (p == null ? 0 : p.ElapsedTime),
                                    ExecutionCount = row1.ExecutionCount - (p == null ? 0 : p.ExecutionCount),
                                    LogicalRead = row1.LogicalRead - (p == null ? 0 : p.LogicalRead),
                                    LogicalWrite = row1.LogicalWrite - (p == null ? 0 : p.LogicalWrite),
                                    PhysicalRead = row1.PhysicalRead - (p == null ? 0 : p.PhysicalRead)
                                }).ToList<SPProfiler2>();
                }

                // When counting since the previous refresh, the new snapshot becomes the baseline
                // and the period starts at the last UI refresh time. In from-start mode the
                // baseline stays fixed and totals accumulate.
                if (!fromStart)
                {
                    startDate = previousDate;
                    listStart = now;
                }
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(
                                            () =>
                                            {
                                                // ThreadAbortException comes from Pause aborting
                                                // this thread and is not shown.
                                                if (ex.GetType().Name != "ThreadAbortException")
                                                {
                                                    ExceptionBox ebox = new ExceptionBox(ex, false);
                                                    ebox.ShowDialog();
                                                }
                                            })
                                        );
            }

            // This update is posted even after an exception, so the label, the busy animation and
            // isLoading are still reset.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(
            () =>
            {
                if (listDiff != null)
                {
                    kdg.dt = KankuruHelper.ToDataTable(
                        (from r in listDiff
                         select new
                         {
                             // Average columns divide each delta by the execution delta, which the
                             // join filter keeps above zero; cpu 3000 over count 30 gives avgcpu
                             // 100. Rows are ordered by cpu, highest first.
                             dbname = r.DbName,
                             objectname = r.ObjectName,
                             count = r.ExecutionCount,
                             cpu = r.Cpu,
                             avgcpu = r.Cpu / r.ExecutionCount,
                             elapsed = r.ElapsedTime,
                             avgelapsed = r.ElapsedTime / r.ExecutionCount,
                             logicalread = r.LogicalRead,
                             avglogicalread = r.LogicalRead / r.ExecutionCount,
                             logicalwrite = r.LogicalWrite,
                             avglogicalwrite = r.LogicalWrite / r.ExecutionCount,
                             physicalread = r.PhysicalRead,
                             avgphysicalread = r.PhysicalRead / r.ExecutionCount

                         }).ToList().OrderByDescending(t => t.cpu));

                    // Each chart groups delta rows by database name, keeps only rows with a
                    // positive value for its measure and sums that value. A database with no such
                    // row has no slice in that chart.
                    SerieDBbyCpu.ItemsSource =
                        (from c in listDiff where c.Cpu > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = cl.Sum(c => c.Cpu) }).ToList();
                    SerieDBbyElapsed.ItemsSource =
                        (from c in listDiff where c.ElapsedTime > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = cl.Sum(c => c.ElapsedTime) }).ToList();
                    SerieDBbyLogRead.ItemsSource =
                        (from c in listDiff where c.LogicalRead > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = cl.Sum(c => c.LogicalRead) }).ToList();
                    SerieDBbyLogWrite.ItemsSource =
                        (from c in listDiff where c.LogicalWrite > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = cl.Sum(c => c.LogicalWrite) }).ToList();
                }
                // The period runs from startDate, either the first snapshot or the previous
                // refresh, to now.
                LabelRefresh.Content = string.Format("Stats from {0} to {1}", startDate.ToString("dd/MM/yyyy HH:mm:ss"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                previousDate = DateTime.Now;

                busyAnimation.Visibility = System.Windows.Visibility.Hidden;
                isLoading = false;
            }));
        }

        /// <summary>
        /// Builds the server and instance objects from the context names and reads one snapshot. An
        /// error returned through the out parameter is shown on the UI thread, and the result is
        /// still returned as is.
        /// </summary>
        private List<SPProfiler2> _chargerGrid()
        {
            Exception _ex = null;

            K_Serveur s = new K_Serveur(_contexteServer);

            K_Instance _i = new K_Instance(_contexteInstance, s.Id);
            var res = _i.GetLiveSPProfiler2(out _ex);

            if (_ex != null)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(
                                        () =>
                                        {
                                            ExceptionBox ebox = new ExceptionBox(_ex, false);
                                            ebox.ShowDialog();
                                        })
                                    );
            }

            return res;
        }

        /// <summary>
        /// Selecting a slice in any doughnut selects the same database name in all four. Find
        /// yields null where that database has no slice, which clears that chart's selection.
        /// </summary>
        private void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DoughnutChart pieChart = sender as DoughnutChart;

            var _selectedItem = pieChart.SelectedItem as LibelleDecimal;

            if (_selectedItem != null)
            {
                ChartDBbyCpu.SelectedItem = (ChartDBbyCpu.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == _selectedItem.libelle);
                ChartDBbyElapsed.SelectedItem = (ChartDBbyElapsed.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == _selectedItem.libelle);
                ChartDBbyLogRead.SelectedItem = (ChartDBbyLogRead.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == _selectedItem.libelle);
                ChartDBbyLogWrite.SelectedItem = (ChartDBbyLogWrite.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == _selectedItem.libelle);
            }
        }

        private void BuGo_Click(object sender, RoutedEventArgs e)
        {

            // The button's state is keyed on its tooltip text, "Run" or "Pause".
            if (BuGo.ToolTip.ToString() == "Run")
            {
                // The first load starts at once, so the baseline is taken without waiting a full
                // interval.
                tTime1 = new Thread(this.AsyncChargerGrid);

                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();

                System.Drawing.Bitmap bmp = NorriNix.Properties.Resources.pause;
                Image img = new Image();
                img.Source = KankuruHelper.loadBitmap(bmp);
                BuGo.Content = img;
                BuGo.ToolTip = "Pause";

                //Dashboard         
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                // The last part is seconds, the one before it minutes, and the one before that
                // hours. "1:30" gives count 2, hour 0, minute 1 and second 30; the default
                // "00:00:10" gives 10 seconds.
                var spliterDelai = _waitForDelay.Split(':');
                int count = spliterDelai.Length;
                int hour = count > 2 ? int.Parse(spliterDelai[count - 3]) : 0;
                int minute = count > 1 ? int.Parse(spliterDelai[count - 2]) : 0;
                int second = int.Parse(spliterDelai[count - 1]);
                dispatcherTimer.Interval = new TimeSpan(hour, minute, second);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);
                dispatcherTimer.Start();

                return;
            }

            // Pause aborts a running load; its catch block ignores the resulting
            // ThreadAbortException.
            if (tTime1.IsAlive)
            {
                tTime1.Abort();
            }

            StoperTimer();

            busyAnimation.Visibility = System.Windows.Visibility.Hidden;
           
            System.Drawing.Bitmap bmp1 = NorriNix.Properties.Resources.lecture;
            Image img1 = new Image();
            img1.Source = KankuruHelper.loadBitmap(bmp1);
            this.BuGo.Content = img1;            
            this.BuGo.ToolTip = "Run";                         
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Once the hosting sheet is closed, the timer is stopped and no further loads start.
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            // A tick that arrives while the previous load runs is skipped, not queued.
            if (isLoading == false)
            {
                // The radio is read here on the UI thread; the worker only reads the fromStart
                // field.
                fromStart = RadioStart.IsChecked.Value;
                tTime1 = new Thread(this.AsyncChargerGrid);

                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
            }

            // Asks WPF to re-evaluate the CanExecute state of commands.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Stops and unregisters the timer only when it exists and is enabled, so repeated calls do
        /// nothing.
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
            // Accepts s, m:s or h:m:s with one or two digits per part, hours 0-23, and minutes and
            // seconds 0-59, such as "5", "2:05" or "1:00:00".
            Regex r = new Regex(@"^(?:(?:([01]?\d|2[0-3]):)?([0-5]?\d):)?([0-5]?\d)$");
            if (r.IsMatch(TxtWaitForDelay.Text))
                _waitForDelay = TxtWaitForDelay.Text;
            else
            {
                // Invalid text leaves the previous delay in place.
                ExceptionBox ebox = new ExceptionBox(new Exception("Wait for delay format not valid"), true);
                ebox.ShowDialog();
                return;
            }

            var spliterDelai = _waitForDelay.Split(':');
            int count = spliterDelai.Length;
            int hour = count > 2 ? int.Parse(spliterDelai[count - 3]) : 0;
            int minute = count > 1 ? int.Parse(spliterDelai[count - 2]) : 0;
            int second = int.Parse(spliterDelai[count - 1]);

            // Stop and Start make the new interval count from now. Before the first Run, or after
            // Pause, no timer runs, and the value is used when Run builds one.
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.Interval = new TimeSpan(hour, minute, second);
                dispatcherTimer.Stop();
                dispatcherTimer.Start();
            }

        }
    }
}
