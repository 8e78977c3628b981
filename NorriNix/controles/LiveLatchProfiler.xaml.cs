/*
 * Takes live latch statistics from an instance on a worker thread and compares each sample with a
 * reference sample. The growth is shown in a grid and four doughnut charts. BuGo_Click starts a
 * first load plus a DispatcherTimer whose ticks start further loads while none is running, and
 * Pause aborts the worker and stops the timer. The first sample becomes the reference; in "from
 * last refresh" mode each later sample replaces it after the diff. The worker shares the sample
 * lists, dates and isLoading with callbacks it posts to the UI thread.
 */
using KankuruChart;
using KankuruLL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorriNix.controles
{
    /// <summary>
    /// Profiler live des latches (même mécanique que LiveWaitProfiler, sans liste d'exclusion)
    /// </summary>
    public partial class LiveLatchProfiler : System.Windows.Controls.UserControl
    {
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// Reference sample; null until the first load, which is why that load only records a
        /// baseline and produces no listDiff.
        /// </summary>
        private List<LatchProfiler> listStart = null;
        private List<LatchProfiler> listNow = null;
        /// <summary>
        /// Last computed diff; it is not cleared when a load fails, so the final callback then
        /// redraws the previous diff.
        /// </summary>
        private List<LatchProfiler> listDiff = null;
        private DispatcherTimer dispatcherTimer;
        private string _contentId = string.Empty;
        /// <summary>
        /// Set at the start of a load and cleared only in its final UI callback, so a tick does not
        /// start a second load while one is still pending.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Holds only text that passed the regex in TxtWaitForDelay_LostFocus, which lets Delai
        /// call int.Parse without further checks.
        /// </summary>
        private string _waitForDelay = "00:00:10";
        private Thread tTime1 = null;

        /// <summary>
        /// Start of the window shown in LabelRefresh.
        /// </summary>
        private DateTime startDate = DateTime.MinValue;
        /// <summary>
        /// Time of the last UI update; in "from last refresh" mode it becomes the next startDate.
        /// </summary>
        private DateTime previousDate = DateTime.MinValue;
        /// <summary>
        /// Refreshed from RadioStart only on ticks, so the load started by Run uses the value from
        /// the last tick, or true before any tick.
        /// </summary>
        private bool fromStart = true;

        public LiveLatchProfiler(string pContentId)
        {
            InitializeComponent();

            // Names are read once here, and every load builds its server and instance objects from
            // them.
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
            _contentId = pContentId;
        }

        private void AsyncChargerGrid()
        {
            isLoading = true;
            // thread de travail : les contrôles passent par leur Dispatcher
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate { busyAnimation.Visibility = Visibility.Visible; }));
            List<LatchProfiler> listNext = null;
            try
            {
                listNext = _chargerGrid();
                // le premier relevé sert de référence
                if (listStart == null)
                {
                    startDate = DateTime.Now;
                    listStart = listNext;
                }
                else
                {
                    listNow = listNext;
                    // différence par latch ; on garde ceux dont le nombre d'attentes a augmenté
                    listDiff = (from row1 in listNow
                                join row2 in listStart on row1.Latch equals row2.Latch into lj
                                from p in lj.DefaultIfEmpty()
                                where row1.Count - (p == null ? 0 : p.Count) > 0
                                select new LatchProfiler
                                {
                                    Latch = row1.Latch,
                                    Category = row1.Category,
                                    Time = row1.Time - (p == null ? 0 : p.Time),
                                    Count = row1.Count - (p == null ? 0 : p.Count),
                                    // attente la plus longue depuis le démarrage : valeur du relevé, pas un cumul
                                    MaxTime = row1.MaxTime
                                }).ToList();
                }
                // "From last refresh" : le relevé devient la référence du suivant
                if (!fromStart)
                {
                    // On the first load in this mode previousDate is still DateTime.MinValue, so
                    // that value becomes the start date.
                    startDate = previousDate;
                    listStart = listNext;
                }
            }
            catch (Exception ex)
            {
                // The dialog is created on the UI thread through the Dispatcher because this code
                // runs on the worker thread.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    // Pausing aborts the worker thread, and that abort must not pop up an error
                    // dialog.
                    if (ex.GetType().Name != "ThreadAbortException")
                    {
                        ExceptionBox exbox = new ExceptionBox(ex, false);
                        exbox.ShowDialog();
                    }
                }));
            }

            // Posted even after a caught exception, so the busy animation is hidden and isLoading
            // reset in every case that reaches here.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
            {
                if (listDiff != null)
                {
                    // The grid gets only these five columns, sorted by Time descending.
                    kdg.dt = (from r in listDiff
                              select new
                              {
                                  r.Latch,
                                  r.Category,
                                  r.Time,
                                  r.Count,
                                  r.MaxTime
                              }).OrderByDescending(t => t.Time).ToDataTable();

                    // les huit plus grandes valeurs positives de chaque graphe
                    SerieTime.ItemsSource = (from c in listDiff
                                             where c.Time > 0
                                             group c by c.Latch into cl
                                             select new LibelleDecimal { libelle = cl.First().Latch, valeur = cl.Sum(c => c.Time) }
                                             into o orderby o.valeur descending
                                             select o).Take(8).ToList();
                    // Sums Time over every latch of a category. For example, two latches of one
                    // category with 30 and 20 give a single slice of 50.
                    SerieCategory.ItemsSource = (from c in listDiff
                                                 where c.Time > 0
                                                 group c by c.Category into cl
                                                 select new LibelleDecimal { libelle = cl.First().Category, valeur = cl.Sum(c => c.Time) }
                                                 into o orderby o.valeur descending
                                                 select o).Take(8).ToList();
                    SerieCount.ItemsSource = (from c in listDiff
                                              where c.Count > 0
                                              group c by c.Latch into cl
                                              select new LibelleDecimal { libelle = cl.First().Latch, valeur = cl.Sum(c => c.Count) }
                                              into o orderby o.valeur descending
                                              select o).Take(8).ToList();
                    // Uses Max rather than Sum because MaxTime is a peak, not an amount to add up.
                    SerieMaxTime.ItemsSource = (from c in listDiff
                                                where c.MaxTime > 0
                                                group c by c.Latch into cl
                                                select new LibelleDecimal { libelle = cl.First().Latch, valeur = cl.Max(c => c.MaxTime) }
                                                into o orderby o.valeur descending
                                                select o).Take(8).ToList();
                }
                LabelRefresh.Content = string.Format("Stats from {0} to {1}", startDate.ToString("dd/MM/yyyy HH:mm:ss"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                // Stamped after the label is built, so the next "from last refresh" window starts
                // where this one ended.
                previousDate = DateTime.Now;
                busyAnimation.Visibility = Visibility.Hidden;
                isLoading = false;
            }));
        }

        /// <summary>
        /// The error comes back through the out parameter and is shown on the UI thread, while the
        /// list is still returned to the caller.
        /// </summary>
        private List<LatchProfiler> _chargerGrid()
        {
            Exception _ex = null;
            K_Serveur serveur = new K_Serveur(_contexteServer);
            K_Instance instance = new K_Instance(_contexteInstance, serveur.Id);
            List<LatchProfiler> list = instance.GetLiveLatchProfiler(out _ex);

            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    ExceptionBox exbox = new ExceptionBox(_ex, false);
                    exbox.ShowDialog();
                }));
            }
            return list;
        }

        private void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Find returns null when the label is not among a chart's top eight, which clears that
            // chart's selection.
            var serieSender = sender as De.TorstenMandelkow.MetroChart.DoughnutChart;
            var item = serieSender.SelectedItem as LibelleDecimal;
            if (item != null)
            {
                // le même libellé est sélectionné dans chaque graphe (aucun là où il manque)
                ChartTime.SelectedItem = (ChartTime.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == item.libelle);
                ChartCategory.SelectedItem = (ChartCategory.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == item.libelle);
                ChartCount.SelectedItem = (ChartCount.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == item.libelle);
                ChartMaxTime.SelectedItem = (ChartMaxTime.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == item.libelle);
            }
        }

        private void BuGo_Click(object sender, RoutedEventArgs e)
        {
            // le ToolTip porte l'état Run / Pause
            if (BuGo.ToolTip.ToString() == "Run")
            {
                // The first load starts at once instead of waiting a full interval for the first
                // tick.
                tTime1 = new Thread(AsyncChargerGrid);
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
                System.Drawing.Bitmap img = Properties.Resources.pause;
                System.Windows.Controls.Image im = new System.Windows.Controls.Image();
                im.Source = KankuruHelper.loadBitmap(img);
                BuGo.Content = im;
                BuGo.ToolTip = "Pause";

                // A new timer is created on each Run; the previous one was stopped and
                // unregistered by StoperTimer on Pause.
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                // The interval is read at Run time from the last accepted delay.
                dispatcherTimer.Interval = Delai();
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);
                dispatcherTimer.Start();
            }
            else
            {
                // tTime1 is the most recent worker, started either by Run or by a tick.
                if (tTime1.IsAlive)
                {
                    tTime1.Abort();
                }
                // The animation is hidden here because an aborted worker may not reach its final
                // callback.
                StoperTimer();
                busyAnimation.Visibility = Visibility.Hidden;
                System.Drawing.Bitmap img = Properties.Resources.lecture;
                System.Windows.Controls.Image im = new System.Windows.Controls.Image();
                im.Source = KankuruHelper.loadBitmap(img);
                BuGo.Content = im;
                BuGo.ToolTip = "Run";
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // onglet fermé : le timer s'arrête
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
            }
            else
            {
                if (!isLoading)
                {
                    // Read on each tick, so switching the radio buttons takes effect on the next
                    // load.
                    fromStart = RadioStart.IsChecked.Value;
                    tTime1 = new Thread(AsyncChargerGrid);
                    KankuruHelper.RegisterThread(tTime1, _contentId);
                    tTime1.Start();
                }
                // Asks WPF to re-evaluate the CanExecute state of commands.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void StoperTimer()
        {
            // The guard makes repeated calls harmless, so the timer is unregistered only once.
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.IsEnabled = false;
                dispatcherTimer.Stop();
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimer);
            }
        }

        /// <summary>
        /// Délai "ss", "mm:ss" ou "hh:mm:ss", lu depuis la droite
        /// </summary>
        private TimeSpan Delai()
        {
            // Example: "5:30" splits into two parts, giving 0 hours, 5 minutes and 30 seconds;
            // "10" gives 10 seconds.
            var vals = _waitForDelay.Split(':');
            int count = vals.Length;
            int hours = count > 2 ? int.Parse(vals[count - 3]) : 0;
            int minutes = count > 1 ? int.Parse(vals[count - 2]) : 0;
            int seconds = int.Parse(vals[count - 1]);
            return new TimeSpan(hours, minutes, seconds);
        }

        private void TxtWaitForDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            // Accepts one or two digits per part, with hours 0–23 and minutes and seconds 0–59.
            // "1:05:00" matches and "60" does not.
            Regex regularExpression = new Regex("^(?:(?:([01]?\\d|2[0-3]):)?([0-5]?\\d):)?([0-5]?\\d)$");
            if (regularExpression.IsMatch(TxtWaitForDelay.Text))
            {
                _waitForDelay = TxtWaitForDelay.Text;
            }
            else
            {
                ExceptionBox exbox = new ExceptionBox(new Exception("Wait for delay format not valid"), true);
                exbox.ShowDialog();
                // The previous delay stays in effect, although the text box still shows the
                // rejected text.
                return;
            }
            // le nouveau délai compte à partir de maintenant ; avant le premier Run ou après Pause, Run le prendra
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                // Stop followed by Start restarts the countdown with the new interval.
                dispatcherTimer.Interval = Delai();
                dispatcherTimer.Stop();
                dispatcherTimer.Start();
            }
        }
    }
}
