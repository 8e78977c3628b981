/*
 * Samples per-file IO statistics for the current server and instance at a set interval, and shows
 * how they changed from a baseline in a grid and four doughnut charts. The run/pause button starts
 * a background thread that loads one sample, plus a DispatcherTimer that starts a new load on each
 * tick unless one is still running. The first sample becomes the baseline, and later samples are
 * joined to it by file and database name to get deltas. When the "from start" radio is unchecked,
 * each sample replaces the baseline, so the figures cover only the last interval. All UI work is
 * sent back through the Dispatcher.
 */
using De.TorstenMandelkow.MetroChart;
using KankuruChart;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour LiveIOProfiler.xaml
    /// </summary>
    public partial class LiveIOProfiler : UserControl
    {
        private string _contextServer = string.Empty;
        private string _contextInstance = string.Empty;
        private string _contentId;
        /// <summary>
        /// Baseline sample that deltas are measured against; it stays null until the first load
        /// ends.
        /// </summary>
        private List<IOProfiler> listStart;
        private List<IOProfiler> listNow = null;
        private List<IOProfiler> listDiff = null;
        /// <summary>
        /// Delay as "s", "m:s" or "h:m:s", parsed into the timer interval when Run is clicked or
        /// when the text box loses focus.
        /// </summary>
        private string _waitForDelay = "00:00:10";
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Start of the window shown in the refresh label; it moves forward only in rolling mode.
        /// </summary>
        private DateTime startDate = DateTime.MinValue;
        /// <summary>
        /// Time of the last UI refresh, used as the new window start when the baseline rolls
        /// forward.
        /// </summary>
        private DateTime previousDate = DateTime.MinValue;
        private bool fromStart = true;
        /// <summary>
        /// Set when a load starts and cleared by the final dispatcher callback, so timer ticks
        /// don't start overlapping loads.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Most recent loader thread; pause aborts it if it is still running.
        /// </summary>
        private Thread tTime1;

        public LiveIOProfiler(String pContentId)
        {
            this.InitializeComponent();
            _contextServer = MyContext.GetServer();
            _contextInstance = MyContext.GetInstance();
            _contentId = pContentId;
        }

        private void AsyncChargerGrid()
        {
            this.isLoading = true;
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                this.busyAnimation.Visibility = System.Windows.Visibility.Visible;
            });

            List<IOProfiler> tempList = null;
            try
            {
                tempList = _chargerGrid();
                // The first sample only sets the baseline and leaves listDiff null, so the first
                // refresh updates the label but not the grid or charts.
                if (listStart == null)
                {
                    this.startDate = DateTime.Now;
                    this.listStart = tempList;
                }
                else
                {
                    this.listNow = tempList;
                    // Left join so files that are new since the baseline are subtracted against
                    // zero; only rows whose IOCount grew are kept (baseline 100, now 130 gives 30;
                    // an equal count drops the row). Files that appear only in the baseline are
                    // ignored.
                    this.listDiff = (from row1 in this.listNow
                                     join row2 in this.listStart on new { file = row1.FileName, db = row1.DbName } equals new { file = row2.FileName, db = row2.DbName } into lj
                                     from p in lj.DefaultIfEmpty()
                                     where row1.IOCount - (p?.IOCount ?? 0) > 0
                                     select new IOProfiler
                                     {
                                         FileName = row1.FileName,
                                         DbName = row1.DbName,
                                         IOCount = row1.IOCount - (p?.IOCount ?? 0),
                                         IOStallMs = row1.IOStallMs - (p?.IOStallMs ?? 0),
                                         IOStallReadMs = row1.IOStallReadMs - (p?.IOStallReadMs ?? 0),
                                         IOStallWriteMs = row1.IOStallWriteMs - (p?.IOStallWriteMs ?? 0),
                                         ReadCount = row1.ReadCount - (p?.ReadCount ?? 0),
                                         WriteCount = row1.WriteCount - (p?.WriteCount ?? 0)
                                     }).ToList();
                }
                // Rolling mode: the current sample becomes the next baseline after the diff, and
                // the window starts at the previous refresh time.
                if (!fromStart)
                {
                    this.startDate = previousDate;
                    this.listStart = tempList;
                }

            }
            catch (Exception ex)
            { 
               // Errors are shown on the UI thread; the ThreadAbortException raised when pause
               // aborts the thread is filtered out by type name.
               this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
               { 
                   if (ex.GetType().Name != "ThreadAbortException")
                   {
                       ExceptionBox winExceptionBox = new ExceptionBox(ex, false);
                       winExceptionBox.ShowDialog();
                   }
               });
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                // Until a second sample exists there is nothing to chart, so only the label, busy
                // indicator and isLoading are updated.
                if (listDiff != null)
                {
                    // Per-operation averages are stall divided by count, rounded to one decimal
                    // and 0 when the count is 0 (250 ms over 4 reads gives 62.5). Rows are sorted
                    // by average total stall, worst first.
                    kdg.dt = (from r in listDiff
                              select new { database_name = r.DbName, LogicalFileName = r.FileName, io_stall_read_ms = r.IOStallReadMs, num_of_reads = r.ReadCount, avg_read_stall_ms = Math.Round((r.ReadCount > 0 ? Convert.ToDouble(r.IOStallReadMs) / r.ReadCount : 0), 1), io_stall_write_ms = r.IOStallWriteMs, num_of_writes = r.WriteCount, avg_write_stall_ms = Math.Round((r.WriteCount > 0 ? Convert.ToDouble(r.IOStallWriteMs) / r.WriteCount : 0), 1), io_stall = r.IOStallMs, total_io = r.IOCount, avg_io_stall_ms = Math.Round((r.IOCount > 0 ? Convert.ToDouble(r.IOStallMs) / r.IOCount : 0), 1) }).ToList().OrderByDescending(t => t.avg_io_stall_ms). ToDataTable();
                    // Groups by logical file name only, so files with the same name in different
                    // databases are summed into one slice; rows with no stall are excluded.
                    this.SerieFilebyRead.ItemsSource = (from c in listDiff where c.IOStallReadMs > 0 group c by c.FileName into cl select new LibelleDecimal { libelle = cl.First().FileName, valeur = cl.Sum(c => c.IOStallReadMs) }).ToList();
                    this.SerieFileByWrite.ItemsSource = (from c in listDiff where c.IOStallWriteMs > 0 group c by c.FileName into cl select new LibelleDecimal { libelle = cl.First().FileName, valeur = (decimal)cl.Sum(c => c.IOStallWriteMs) }).ToList();
                    // Same aggregation per database. These two series use database names as
                    // labels, while the file charts use file names.
                    this.SerieDBbyRead.ItemsSource = (from c in listDiff where c.IOStallReadMs > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = (decimal)cl.Sum(c => c.IOStallReadMs) }).ToList();
                    this.SerieDBbyWrite.ItemsSource = (from c in listDiff where c.IOStallWriteMs > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = (decimal)cl.Sum(c => c.IOStallWriteMs) }).ToList();
                }
                this.LabelRefresh.Content = string.Format("Stats from {0} to {1}", this.startDate.ToString("dd/MM/yyyy HH:mm:ss"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                // Recorded here rather than at load time, so a rolling window starts when the
                // previous results were shown.
                this.previousDate = DateTime.Now;
                this.busyAnimation.Visibility = System.Windows.Visibility.Hidden;
                // Cleared last so the next tick can start a load only after this refresh has been
                // applied.
                this.isLoading = false;
            });
        }

        /// <summary>
        /// Builds the server and instance objects from the context names captured in the
        /// constructor and asks for the live IO figures. An error comes back through the out
        /// parameter, is shown asynchronously, and whatever list was returned is passed on.
        /// </summary>
        private List<IOProfiler> _chargerGrid()
        {
            Exception _ex = null;
            KankuruLL.K_Serveur s = new KankuruLL.K_Serveur(_contextServer);
            KankuruLL.K_Instance i = new KankuruLL.K_Instance(_contextInstance, s.Id);
            List<IOProfiler> tempList = i.GetLiveIOProfiler(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                {
                    ExceptionBox winExceptionBox = new ExceptionBox(_ex, false);
                    winExceptionBox.ShowDialog();
                });
            }
            return tempList;
        }
        /// <summary>
        /// Keeps the four charts in step: the label clicked in one chart is selected in every chart
        /// that has a slice with the same label. Where no match exists, Find yields null and that
        /// chart's selection is cleared.
        /// </summary>
        private void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DoughnutChart chart = sender as DoughnutChart;
            LibelleDecimal selectedItem = chart.SelectedItem as LibelleDecimal;
            if (selectedItem != null)
            {
                this.ChartFilebyRead.SelectedItem = (this.ChartFilebyRead.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == selectedItem.libelle);
                this.ChartFilebyWrite.SelectedItem = (this.ChartFilebyWrite.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == selectedItem.libelle);
                this.ChartDBbyRead.SelectedItem = (this.ChartDBbyRead.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == selectedItem.libelle);
                this.ChartDBbyWrite.SelectedItem = (this.ChartDBbyWrite.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == selectedItem.libelle);
            }
        }

        private void BuGo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The tooltip text is the run/pause state flag.
            if (BuGo.ToolTip.ToString() == "Run")
            {
                // Loads once straight away, then the timer repeats the load each interval.
                tTime1 = new Thread(AsyncChargerGrid);
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
                System.Drawing.Bitmap _play = NorriNix.Properties.Resources.pause;
                System.Windows.Controls.Image imgPlay = new System.Windows.Controls.Image();
                imgPlay.Source = NorriNix.KankuruHelper.loadBitmap(_play);
                BuGo.Content = imgPlay;
                BuGo.ToolTip = "Pause";
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += dispatcherTimer_Tick;
                // Parts are read from the right, so "5:30" is 0 h 5 m 30 s and "10" is 10 s.
                string[] t = this._waitForDelay.Split(new char[] { ':' });
                int s = int.Parse(t[t.Length - 1]);
                int m = t.Length > 1 ? int.Parse(t[t.Length - 2]) : 0;
                int h = t.Length > 2 ? int.Parse(t[0]) : 0;
                dispatcherTimer.Interval = new TimeSpan(h, m, s);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);
                dispatcherTimer.Start();
            }
            else
            {
                // Pause aborts a load in progress and stops the timer; the baseline is kept, so
                // resuming measures against the same start.
                if (tTime1.IsAlive)
                {
                    tTime1.Abort();
                }
                this.StoperTimer();
                this.busyAnimation.Visibility = System.Windows.Visibility.Hidden;
                System.Drawing.Bitmap _play = NorriNix.Properties.Resources.lecture;
                System.Windows.Controls.Image imgPlay = new System.Windows.Controls.Image();
                imgPlay.Source = NorriNix.KankuruHelper.loadBitmap(_play);
                BuGo.Content = imgPlay;
                BuGo.ToolTip = "Run";
            }
        }

        /// <summary>
        /// Stops itself once the hosting sheet is closed, so a closed sheet does not keep polling.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                this.StoperTimer();
                return;
            }
            if (!this.isLoading)
            {
                // The radio button is read on each tick, so switching mode takes effect from the
                // next sample.
                fromStart = (bool)RadioStart.IsChecked;
                tTime1 = new Thread(AsyncChargerGrid);
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
            }
            // Asks WPF to re-evaluate command CanExecute states after the tick.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Stop timer
        /// </summary>
        private void StoperTimer()
        {
            // Does nothing unless the timer exists and is running, so it can be called repeatedly.
            if (this.dispatcherTimer != null && this.dispatcherTimer.IsEnabled)
            {
                this.dispatcherTimer.IsEnabled = false;
                this.dispatcherTimer.Stop();
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimer);
            }
        }

        private void TxtWaitForDelay_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Accepts seconds, minutes:seconds or hours:minutes:seconds, with hours 0–23 and
            // minutes and seconds 0–59. On a mismatch the previous delay is kept and an error is
            // shown.
            Regex regex = new Regex(@"^(?:(?:([01]?\d|2[0-3]):)?([0-5]?\d):)?([0-5]?\d)$");
            if (regex.IsMatch(TxtWaitForDelay.Text))
            {
                this._waitForDelay = TxtWaitForDelay.Text;
            }
            else
            {
                ExceptionBox winExceptionBox = new ExceptionBox(new Exception("Wait for delay format not valid"), true);
                winExceptionBox.ShowDialog();
                return;
            }
            string[] t = this._waitForDelay.Split(new char[] { ':' });
            int s = int.Parse(t[t.Length - 1]);
            int m = t.Length > 1 ? int.Parse(t[t.Length - 2]) : 0;
            int h = t.Length > 2 ? int.Parse(t[0]) : 0;
            // A running timer is restarted with the new interval; if it is stopped, the value is
            // applied the next time Run is clicked.
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.Interval = new TimeSpan(h, m, s);
                dispatcherTimer.Stop();
                dispatcherTimer.Start();
            }
        }

    }
}
