/*
 * Periodically samples per-query cache statistics for the current server and instance on a worker
 * thread. It shows how much each query grew against a reference sample, in a grid and in four
 * doughnut charts summed per database. Run takes one sample at once and starts a DispatcherTimer
 * that starts another sample on each tick when no load is running. Pause aborts the worker and
 * stops the timer. The first sample becomes the reference: with "from start" it stays fixed, and
 * otherwise each sample replaces it, so the figures cover only the last interval. The UI thread
 * and the workers share isLoading, fromStart and the lists, and workers touch controls only
 * through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using De.TorstenMandelkow.MetroChart;
using KankuruChart;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Profiler live des requêtes du cache, par texte et base (même mécanique que LiveSPProfiler)
    /// </summary>
    public partial class LiveQueryProfiler : UserControl
    {
        /// <summary>
        /// Read once at construction; _chargerGrid uses them on every sample.
        /// </summary>
        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;

        // listStart = relevé de référence, listNow = dernier relevé, listDiff = leur différence
        private List<QueryProfiler> listStart;
        private List<QueryProfiler> listNow;
        private List<QueryProfiler> listDiff;

        /// <summary>
        /// Created anew on each Run and stays null before the first Run, so StoperTimer checks for
        /// null.
        /// </summary>
        DispatcherTimer dispatcherTimer;

        string _contentId = string.Empty;
        /// <summary>
        /// Parsed by Delai, and changed only to text that passes the regex in
        /// TxtWaitForDelay_LostFocus.
        /// </summary>
        string _waitForDelay = "00:00:10";
        /// <summary>
        /// startDate is the start of the range shown in the label. previousDate is the time of the
        /// last display, which becomes the next start in "last refresh" mode.
        /// </summary>
        DateTime startDate = DateTime.MinValue;
        DateTime previousDate = DateTime.MinValue;
        /// <summary>
        /// Set on the worker and cleared on the UI thread after the display, so a tick skips
        /// sampling while a load is still running.
        /// </summary>
        bool isLoading = false;
        /// <summary>
        /// Copied from RadioStart on each tick. The sample started by Run uses whatever value it
        /// last held.
        /// </summary>
        bool fromStart = true;

        /// <summary>
        /// The latest worker; Pause aborts it if it is still alive.
        /// </summary>
        Thread tTime1;

        public LiveQueryProfiler(string pContentId)
        {
            InitializeComponent();

            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
            _contentId = pContentId;
        }

        /// <summary>
        /// Sur un thread de travail : les contrôles passent par le Dispatcher
        /// </summary>
        private void AsyncChargerGrid()
        {
            isLoading = true;

            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            List<QueryProfiler> now = null;
            try
            {
                now = _chargerGrid();

                // le premier relevé sert de référence
                if (listStart == null)
                {
                    startDate = DateTime.Now;
                    // On the very first sample listDiff stays null, so the grid and charts stay
                    // unchanged and only the label updates.
                    listStart = now;
                }
                else
                {
                    // The statement below is a left join on (DatabaseId, Query). A query missing
                    // from the reference counts in full, so 3 executions with no match gives 3,
                    // while 15 now against 10 in the reference gives 5. Rows whose execution count
                    // did not grow are dropped, so every row of listDiff has ExecutionCount above
                    // zero.
                    listNow = now;

                    // nouvelles requêtes + différence des requêtes déjà vues, clé (base, texte)
                    listDiff = (from row1 in listNow
                                join row2 in listStart
                                on new { row1.DatabaseId, row1.Query } equals
                                   new { row2.DatabaseId, row2.Query } into lj
                                from p in lj.DefaultIfEmpty()
                                where row1.ExecutionCount - (p == null ? 0 : p.ExecutionCount) > 0
                                select new QueryProfiler()
                                {
                                    // Each measure is the difference from the matched reference
                                    // row. DbName falls back to the database id text when empty
                                    // and is the grouping key of the charts.
                                    Query = row1.Query,
                                    DatabaseId = row1.DatabaseId,
                                    DbName = (row1.DbName != string.Empty ? row1.DbName : row1.DatabaseId.ToString()),
                                    // nombre de plans en cache : valeur du relevé, pas un cumul
                                    UniqueExecutionCount = row1.UniqueExecutionCount,
                                    Cpu = row1.Cpu - (p == null ? 0 : p.Cpu),
                                    ElapsedTime = row1.ElapsedTime - (p == null ? 0 : p.ElapsedTime),
                                    ExecutionCount = row1.ExecutionCount - (p == null ? 0 : p.ExecutionCount),
                                    LogicalRead = row1.LogicalRead - (p == null ? 0 : p.LogicalRead),
                                    LogicalWrite = row1.LogicalWrite - (p == null ? 0 : p.LogicalWrite),
                                    PhysicalRead = row1.PhysicalRead - (p == null ? 0 : p.PhysicalRead)
                                }).ToList();
                }

                // "From last refresh" : le relevé devient la référence du suivant
                if (!fromStart)
                {
                    // Runs on the first sample too, where it only reassigns the same list as the
                    // reference.
                    startDate = previousDate;
                    listStart = now;
                }
            }
            catch (Exception ex)
            {
                // Errors surface on the UI thread through a dialog.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // Pausing aborts the worker thread, and that abort must not pop up an error
                    // dialog.
                    if (ex.GetType().Name != "ThreadAbortException")
                    {
                        ExceptionBox ebox = new ExceptionBox(ex, false);
                        ebox.ShowDialog();
                    }
                }));
            }

            // Also runs after a caught exception, so the busy animation hides and isLoading
            // clears. If the failure came before listDiff was assigned, the previous differences
            // are shown again.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (listDiff != null)
                {
                    // The averages divide by ExecutionCount, which the join's where clause keeps
                    // above zero. For example, Cpu 500 over 5 executions gives avgcpu 100. Rows
                    // are ordered by total cpu, largest first.
                    kdg.dt = (from r in listDiff
                              select new
                              {
                                  dbname = r.DbName,
                                  query = r.Query,
                                  count = r.ExecutionCount,
                                  plans = r.UniqueExecutionCount,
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
                              }).OrderByDescending(t => t.cpu).ToDataTable();

                    // sommes par base des valeurs positives
                    SerieDBbyCpu.ItemsSource =
                        (from c in listDiff where c.Cpu > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = cl.Sum(c => c.Cpu) }).ToList();
                    // Only rows with a positive value for that measure count, so a database can
                    // appear in one chart and be missing from another.
                    SerieDBbyElapsed.ItemsSource =
                        (from c in listDiff where c.ElapsedTime > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = cl.Sum(c => c.ElapsedTime) }).ToList();
                    SerieDBbyLogRead.ItemsSource =
                        (from c in listDiff where c.LogicalRead > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = cl.Sum(c => c.LogicalRead) }).ToList();
                    SerieDBbyLogWrite.ItemsSource =
                        (from c in listDiff where c.LogicalWrite > 0 group c by c.DbName into cl select new LibelleDecimal { libelle = cl.First().DbName, valeur = cl.Sum(c => c.LogicalWrite) }).ToList();
                }
                LabelRefresh.Content = string.Format("Stats from {0} to {1}", startDate.ToString("dd/MM/yyyy HH:mm:ss"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                // Stamped at display time; "last refresh" mode uses it as the next startDate.
                previousDate = DateTime.Now;

                busyAnimation.Visibility = Visibility.Hidden;
                isLoading = false;
            }));
        }

        /// <summary>
        /// Builds a K_Instance from the context names on each call. Errors come back through the
        /// out parameter and open a dialog on the UI thread, but the result is still returned to
        /// the caller.
        /// </summary>
        private List<QueryProfiler> _chargerGrid()
        {
            Exception _ex = null;

            K_Serveur s = new K_Serveur(_contexteServer);
            K_Instance _i = new K_Instance(_contexteInstance, s.Id);
            var res = _i.GetLiveQueryProfiler(out _ex);

            if (_ex != null)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox ebox = new ExceptionBox(_ex, false);
                    ebox.ShowDialog();
                }));
            }

            return res;
        }

        /// <summary>
        /// The PieChart preview handler has already set SelectedItem to the clicked slice's item
        /// before this runs.
        /// </summary>
        private void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DoughnutChart pieChart = sender as DoughnutChart;

            var _selectedItem = pieChart.SelectedItem as LibelleDecimal;

            if (_selectedItem != null)
            {
                // la base choisie est sélectionnée dans les quatre graphes
                ChartDBbyCpu.SelectedItem = (ChartDBbyCpu.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == _selectedItem.libelle);
                // Matching is by label because each chart holds its own list. Find returns null
                // where the database is absent from a chart, which leaves that chart with no
                // highlighted slice.
                ChartDBbyElapsed.SelectedItem = (ChartDBbyElapsed.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == _selectedItem.libelle);
                ChartDBbyLogRead.SelectedItem = (ChartDBbyLogRead.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == _selectedItem.libelle);
                ChartDBbyLogWrite.SelectedItem = (ChartDBbyLogWrite.Series[0].ItemsSource as List<LibelleDecimal>).Find(l => l.libelle == _selectedItem.libelle);
            }
        }

        private void BuGo_Click(object sender, RoutedEventArgs e)
        {
            // le ToolTip porte l'état Run / Pause
            if (BuGo.ToolTip.ToString() == "Run")
            {
                // premier relevé tout de suite, les suivants au rythme du timer
                tTime1 = new Thread(this.AsyncChargerGrid);

                // Registered under the tab's content id alongside the timers.
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();

                System.Drawing.Bitmap bmp = NorriNix.Properties.Resources.pause;
                Image img = new Image();
                img.Source = KankuruHelper.loadBitmap(bmp);
                BuGo.Content = img;
                BuGo.ToolTip = "Pause";

                // A fresh timer per Run; the previous one was stopped and unregistered by Pause.
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                // Uses the delay as it is when Run is pressed.
                dispatcherTimer.Interval = Delai();
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);
                dispatcherTimer.Start();

                return;
            }

            // The abort ends the worker at the end of its catch block, so its final display step
            // does not run; that is why the busy animation is hidden here.
            if (tTime1.IsAlive)
            {
                tTime1.Abort();
            }

            StoperTimer();

            busyAnimation.Visibility = Visibility.Hidden;

            System.Drawing.Bitmap bmp1 = NorriNix.Properties.Resources.lecture;
            Image img1 = new Image();
            img1.Source = KankuruHelper.loadBitmap(bmp1);
            this.BuGo.Content = img1;
            this.BuGo.ToolTip = "Run";
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // onglet fermé : le timer s'arrête
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            // Samples never overlap: a tick that finds a load running does nothing except the
            // requery below.
            if (isLoading == false)
            {
                // lu ici, sur le thread de l'interface
                fromStart = RadioStart.IsChecked.Value;
                tTime1 = new Thread(this.AsyncChargerGrid);

                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
            }

            // Makes WPF re-evaluate the CanExecute state of commands.
            CommandManager.InvalidateRequerySuggested();
        }

        private void StoperTimer()
        {
            // Acting only on an enabled timer means a second call does nothing, so the timer is
            // unregistered once.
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
            // Parts are taken from the right: "10" gives 0 h 0 min 10 s, "1:30" gives 1 min 30 s,
            // and "00:00:10" gives 10 s.
            var spliterDelai = _waitForDelay.Split(':');
            int count = spliterDelai.Length;
            int hour = count > 2 ? int.Parse(spliterDelai[count - 3]) : 0;
            int minute = count > 1 ? int.Parse(spliterDelai[count - 2]) : 0;
            int second = int.Parse(spliterDelai[count - 1]);
            return new TimeSpan(hour, minute, second);
        }

        private void TxtWaitForDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            // Accepts one or two digits per part, hours 0 to 23 and minutes and seconds 0 to 59,
            // with hours only when minutes are given. "5", "2:05" and "23:59:59" pass, while "60",
            // "24:00:00" and empty text fail. On failure the previous delay is kept.
            Regex r = new Regex(@"^(?:(?:([01]?\d|2[0-3]):)?([0-5]?\d):)?([0-5]?\d)$");
            if (r.IsMatch(TxtWaitForDelay.Text))
                _waitForDelay = TxtWaitForDelay.Text;
            else
            {
                ExceptionBox ebox = new ExceptionBox(new Exception("Wait for delay format not valid"), true);
                ebox.ShowDialog();
                return;
            }

            // le nouveau délai compte à partir de maintenant ; avant le premier Run ou après Pause, Run le prendra
            if (dispatcherTimer != null && dispatcherTimer.IsEnabled)
            {
                // Stop then Start restarts the countdown with the new interval.
                dispatcherTimer.Interval = Delai();
                dispatcherTimer.Stop();
                dispatcherTimer.Start();
            }
        }
    }
}
