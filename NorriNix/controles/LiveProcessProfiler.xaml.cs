/*
 * Samples per-process CPU figures on a background thread and shows how much each process has
 * gained since the first sample. The Run/Pause button starts a worker thread and a DispatcherTimer
 * whose ticks start new workers while none is loading. Pause aborts a running worker and stops the
 * timer. The first sample is the baseline; later samples are joined to it by name and subtracted,
 * and the UI thread then fills the grid and a top-ten series. The worker and UI threads share the
 * isLoading flag and the list fields.
 */
#pragma warning disable 1591

namespace NorriNix.controles
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using System.Text.RegularExpressions;
    using KankuruLL;
    using KankuruChart;

    /// <summary>
    /// LiveProcessProfiler
    /// </summary>
    public partial class LiveProcessProfiler : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Baseline sample. It is only assigned by the first load, so it stays null until a load
        /// returns a list.
        /// </summary>
        private List<KankuruChart.ProcessProfiler> listStart;
        private List<KankuruChart.ProcessProfiler> listNow;
        /// <summary>
        /// Current minus baseline CPU per name. It stays null until a second sample exists, so the
        /// first load only updates the label.
        /// </summary>
        private List<KankuruChart.ProcessProfiler> listDiff;
        private DispatcherTimer dispatcherTimer = null;
        private string _contentId;
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// Timer period as h:m:s text, parsed from the right, so "10" means ten seconds.
        /// </summary>
        private string _waitForDelay = "00:00:10";
        /// <summary>
        /// Set by the worker when it starts and cleared on the UI thread after display. Ticks check
        /// it so that loads never overlap.
        /// </summary>
        private bool isLoading = false;
        private DateTime startDate = DateTime.MinValue;
        private DateTime previousDate = DateTime.MinValue;

        /// <summary>
        /// Server and instance names are read once here, and every later load uses these stored
        /// values.
        /// </summary>
        public LiveProcessProfiler(string pContentId)
        {
            this.InitializeComponent();
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
            _contentId = pContentId;
        }

        #region Asynchrone Thread
        Thread tTime1;

        /// <summary>
        /// Runs on a worker thread and touches controls only through Dispatcher.BeginInvoke.
        /// </summary>
        private void AsyncChargerGrid()
        {
            isLoading = true;

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
               new Action(delegate()
               {
                   busyAnimation.Visibility = Visibility.Visible;
               }));

            List<KankuruChart.ProcessProfiler> list = null;
            try
            {
                list = _chargerGrid();
                if (listStart == null)
                {
                    startDate = DateTime.Now;
                    listStart = list;
                }
                else
                {
                    listNow = list;
                    // Left join, so every current process is kept. A process at 150 now and 120 in
                    // the baseline gets 30, and one absent from the baseline keeps its full value.
                    // A name found twice in the baseline yields one row per match.
                    listDiff = (from row1 in listNow
                                join row2 in listStart on row1.Name equals row2.Name into lj
                                from p in lj.DefaultIfEmpty()
                                select new KankuruChart.ProcessProfiler()
                                {
                                    Name = row1.Name,
                                    CPU = row1.CPU - ((p!=null) ? p.CPU : 0)
                                }).ToList();
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(delegate()
                {
                    // Compares the type name so that an abort caused by Pause shows no error box.
                    if (ex.GetType().Name != "ThreadAbortException")
                    {
                        ExceptionBox ex2 = new ExceptionBox(ex, false);
                        ex2.ShowDialog();
                    }
                }));
            }

            // Also runs after a caught error. listDiff then still holds the previous result, which
            // is redrawn, and the busy state is cleared.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(delegate()
                {
                    if (listDiff != null)
                    {
                        // The grid lists every difference, including zero and negative ones,
                        // highest first.
                        kdg.dt = KankuruHelper.ToDataTable((from r in listDiff
                                  select new
                                  {
                                      Process = r.Name,
                                      Cpu = r.CPU,
                                  }).ToList().OrderByDescending(t => t.Cpu));

                        // The chart drops non-positive rows and sums duplicate names. It keeps
                        // totals of at least 1 and shows the ten largest. For example, "svc" rows
                        // of 0.6 and 0.7 give 1.3, which is shown, while a lone 0.8 is dropped.
                        SerieProcess.ItemsSource = (from cl in listDiff.Where(c => c.CPU > 0).GroupBy(l => l.Name)
                                                    select new KankuruChart.LibelleDecimal
                                                    {
                                                        libelle = cl.First().Name,
                                                        valeur = cl.Sum(c => c.CPU)
                                                    }).OrderByDescending(c=>c.valeur).Where(c=>c.valeur >= 1).Take(10).ToList();
                    }
                    // On the first load both times are nearly equal, because startDate was just
                    // set.
                    LabelRefresh.Content = string.Format("Stats from {0} to {1}", startDate.ToString("dd/MM/yyyy HH:mm:ss"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                    previousDate = DateTime.Now;
                    busyAnimation.Visibility = Visibility.Collapsed;
                    isLoading = false;
                }));
        }

        /// <summary>
        /// Errors come back through the ref parameter and are shown in a dialog on the UI thread.
        /// The returned list, which may be null, is still passed on.
        /// </summary>
        private List<KankuruChart.ProcessProfiler> _chargerGrid()
        {
            Exception _ex = null;
            KankuruLL.K_Serveur S = new KankuruLL.K_Serveur(_contexteServer);
            KankuruLL.K_Instance I = new KankuruLL.K_Instance(_contexteInstance, S.Id);
            List<KankuruChart.ProcessProfiler> list = I.GetLiveProcessProfiler(ref _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(delegate()
                    {
                        ExceptionBox ex2 = new ExceptionBox(_ex, false);
                        ex2.ShowDialog();
                    }));
            }
            return list;
        }
        #endregion

        private void BuGo_Click(object sender, RoutedEventArgs e)
        {
            // The tooltip text holds the state: "Run" means stopped.
            if (BuGo.ToolTip.ToString() == "Run")
            {
                // The first load starts at once rather than after the first interval.
                tTime1 = new Thread(AsyncChargerGrid);
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
                System.Drawing.Bitmap bmp1 = NorriNix.Properties.Resources.pause;
                Image img1 = new Image();
                img1.Source = KankuruHelper.loadBitmap(bmp1);
                BuGo.Content = img1;
                BuGo.ToolTip = "Pause";
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                // Parsed from the end: "1:30" gives t = ["1","30"], so second 30, minute 1, hour
                // 0.
                string[] t = _waitForDelay.Split(':');
                int second = int.Parse(t[t.Length - 1]);
                int minute = t.Length > 1 ? int.Parse(t[t.Length - 2]) : 0;
                int hour = t.Length > 2 ? int.Parse(t[t.Length - 3]) : 0;
                dispatcherTimer.Interval = new TimeSpan(hour, minute, second);

                KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);
                dispatcherTimer.Start();
            }
            else
            {
                // Only a worker that is still alive is aborted.
                if (tTime1.IsAlive) { tTime1.Abort(); }
                StoperTimer();
                busyAnimation.Visibility = Visibility.Collapsed;
                System.Drawing.Bitmap bmp1 = NorriNix.Properties.Resources.lecture;
                Image img1 = new Image();
                img1.Source = KankuruHelper.loadBitmap(bmp1);
                BuGo.Content = img1;
                BuGo.ToolTip = "Run";
            }
        }

        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Once the sheet is closed, the timer stops itself.
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            // A tick that arrives during a load is skipped, and the next tick tries again.
            if (!isLoading)
            {
                tTime1 = new Thread(AsyncChargerGrid);
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
            }
            // Makes WPF re-evaluate CanExecute on its commands.
            CommandManager.InvalidateRequerySuggested();
        }

        private void StoperTimer()
        {
            // The IsEnabled check means that repeated calls stop and unregister the timer only
            // once.
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.IsEnabled = false;
                dispatcherTimer.Stop();
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimer);
            }
        }

        private void TxtWaitForDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            // Accepts one to three colon-separated parts, with hours 0-23 and minutes and seconds
            // 0-59. "0" also matches and gives a zero interval.
            Regex regex = new Regex(@"^(?:(?:([01]?\d|2[0-3]):)?([0-5]?\d):)?([0-5]?\d)$"); // 10, 0:10, 0:0:10, 2:0:0
            if (regex.IsMatch(TxtWaitForDelay.Text))
            {
                _waitForDelay = TxtWaitForDelay.Text;
            }
            else
            {
                // On a bad value, the previous delay stays in force even though the text box still
                // shows the rejected text.
                ExceptionBox ex = new ExceptionBox(new Exception("Wait for delay format not valid"), true);
                ex.ShowDialog();
                return;
            }

            string[] t = _waitForDelay.Split(':');
            int second = int.Parse(t[t.Length - 1]);
            int minute = t.Length > 1 ? int.Parse(t[t.Length - 2]) : 0;
            int hour = t.Length > 2 ? int.Parse(t[t.Length - 3]) : 0;
            // Before the first Run, or after Pause, the value is only stored and applied when Run
            // creates the timer. Restarting makes the new interval count from now.
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.Interval = new TimeSpan(hour, minute, second);
                dispatcherTimer.Stop();
                dispatcherTimer.Start();
            }
        }
    }
}
