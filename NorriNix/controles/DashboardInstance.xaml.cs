/*
 * Plots fourteen counter values of one server instance as live time charts. A DispatcherTimer
 * ticks on the UI thread and starts ChargerGraph on a worker thread, unless isLoading shows that a
 * fetch is still running. ChargerGraph reads one row from K_Instance.GetDashboard and then, on the
 * UI thread, appends one timestamped point per counter to its list, trims the list with PurgeListe
 * and rebinds the matching chart. If the connection fails or the result is empty, the timer stops
 * and a dialog is shown. The Run/Pause button's tooltip text doubles as the running state. The
 * lists can also be saved as XML strings through K_Configuration and loaded back, and Resize shows
 * or hides each chart from its checkbox.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Drawing;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour DashboardInstance.xaml
    /// </summary>
    public partial class DashboardInstance : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One list per plotted counter, each point a timestamp and an int value. ChargerGraph
        /// appends to these lists and PurgeListe trims them, BuSauvegarde_Click serializes them,
        /// and LoadBackup replaces them with new list objects.
        /// </summary>
        List<KankuruChart.TempsEntier> listBuffer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listPLE = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listBatchPer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listCompilationPer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listRecompilationPer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listUserConnections = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listLockWaitsPer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listPageSplitsPer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listProcessesBlocked = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listCheckpointPer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listTransactionPer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listLazyWritePer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listIoStallReadPer = new List<KankuruChart.TempsEntier>();
        List<KankuruChart.TempsEntier> listIoStallWritePer = new List<KankuruChart.TempsEntier>();

        /// <summary>
        /// Document ID given to the constructor. The tick checks it with
        /// KankuruHelper.SheetStillOpen, and the tick's worker threads are registered under it.
        /// </summary>
        private string _contentId;
        /// <summary>
        /// Last dashboard result, written by the worker thread in ChargerGraph and read inside its
        /// UI-thread Invoke; only row 0 is ever used.
        /// </summary>
        private DataTable dt;
        /// <summary>
        /// Current refresh timer. LancerTimer creates a new one on every call and overwrites this
        /// field; StoperTimer keeps the reference after stopping it.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Set by ChargerGraph at its start and cleared on each of its return paths. LancerTimer
        /// and the tick start no new fetch while it is true, so ticks that arrive during a slow
        /// fetch are dropped rather than queued.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// Holds only the thread most recently started by a tick; each tick that starts a fetch
        /// overwrites it.
        /// </summary>
        private System.Threading.Thread tTime1;
        /// <summary>
        /// Server and instance names are read once, in the constructor, and every K_Serveur and
        /// K_Instance in this control is built from these copied strings.
        /// </summary>
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// Refresh interval parts, 0 h 0 min 1 s by default, so the timer ticks every second until
        /// BuOkConfig_Click changes them. LancerTimer builds the TimeSpan from them.
        /// </summary>
        private int statusHeure = 0;
        private int statusMinute = 0;
        private int statusSeconde = 1;
        /// <summary>
        /// Most points PurgeListe keeps per list. At the default one-second interval, 200 points
        /// cover at most about 200 seconds.
        /// </summary>
        private int historyCount = 200;

        #region Init

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="pContentId">ID du document</param>
        public DashboardInstance(string pContentId)
        {
            _contentId = pContentId;
            this.InitializeComponent();
            // Runs after InitializeComponent because it reads the XAML checkboxes and grids and
            // adds axes to the chart controls. The constructor does not start the timer, so
            // nothing is fetched until Run is pressed.
            InitGraphs();
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
        }

        /// <summary>
        /// Initialisation de la grille et des graphiques
        /// </summary>
        private void InitGraphs()
        {
            //Init du système et du design des graphes
            Resize();

            // Each chart gets a bottom DateTimeAxis with hourly intervals and 10-point labels.
            // Only chart1's axes also have zoom and manipulation turned off; the other thirteen
            // keep OxyPlot's default behaviour.
            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis1 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis1.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis1.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis1.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis1.FontSize = 10;
            myDateTimeAxis1.IsZoomEnabled = false;
            myDateTimeAxis1.IsManipulationEnabled = false;
            chart1.Axes.Add(myDateTimeAxis1);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis2 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis2.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis2.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis2.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis2.FontSize = 10;
            chart2.Axes.Add(myDateTimeAxis2);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis3 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis3.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis3.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis3.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis3.FontSize = 10;
            chart3.Axes.Add(myDateTimeAxis3);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis4 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis4.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis4.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis4.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis4.FontSize = 10;
            chart4.Axes.Add(myDateTimeAxis4);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis5 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis5.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis5.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis5.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis5.FontSize = 10;
            chart5.Axes.Add(myDateTimeAxis5);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis6 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis6.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis6.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis6.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis6.FontSize = 10;
            chart6.Axes.Add(myDateTimeAxis6);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis7 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis7.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis7.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis7.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis7.FontSize = 10;
            chart7.Axes.Add(myDateTimeAxis7);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis8 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis8.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis8.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis8.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis8.FontSize = 10;
            chart8.Axes.Add(myDateTimeAxis8);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis9 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis9.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis9.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis9.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis9.FontSize = 10;
            chart9.Axes.Add(myDateTimeAxis9);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis10 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis10.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis10.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis10.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis10.FontSize = 10;
            chart10.Axes.Add(myDateTimeAxis10);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis11 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis11.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis11.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis11.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis11.FontSize = 10;
            chart11.Axes.Add(myDateTimeAxis11);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis12 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis12.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis12.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis12.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis12.FontSize = 10;
            chart12.Axes.Add(myDateTimeAxis12);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis13 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis13.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis13.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis13.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis13.FontSize = 10;
            chart13.Axes.Add(myDateTimeAxis13);

            OxyPlot.Wpf.DateTimeAxis myDateTimeAxis14 = new OxyPlot.Wpf.DateTimeAxis();
            myDateTimeAxis14.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            myDateTimeAxis14.Position = OxyPlot.AxisPosition.Bottom;
            myDateTimeAxis14.IntervalType = OxyPlot.DateTimeIntervalType.Hours;
            myDateTimeAxis14.FontSize = 10;
            chart14.Axes.Add(myDateTimeAxis14);

            // Value axes are added after all the date axes and set no Position, so OxyPlot puts
            // them on its default side, the left.
            OxyPlot.Wpf.LinearAxis myLinearAxis1 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis1.FontSize = 10;
            myLinearAxis1.IsZoomEnabled = false;
            myLinearAxis1.IsManipulationEnabled = false;
            chart1.Axes.Add(myLinearAxis1);

            OxyPlot.Wpf.LinearAxis myLinearAxis2 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis2.FontSize = 10;
            chart2.Axes.Add(myLinearAxis2);

            OxyPlot.Wpf.LinearAxis myLinearAxis3 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis3.FontSize = 10;
            chart3.Axes.Add(myLinearAxis3);

            OxyPlot.Wpf.LinearAxis myLinearAxis4 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis4.FontSize = 10;
            chart4.Axes.Add(myLinearAxis4);

            OxyPlot.Wpf.LinearAxis myLinearAxis5 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis5.FontSize = 10;
            chart5.Axes.Add(myLinearAxis5);

            OxyPlot.Wpf.LinearAxis myLinearAxis6 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis6.FontSize = 10;
            chart6.Axes.Add(myLinearAxis6);

            OxyPlot.Wpf.LinearAxis myLinearAxis7 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis7.FontSize = 10;
            chart7.Axes.Add(myLinearAxis7);

            OxyPlot.Wpf.LinearAxis myLinearAxis8 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis8.FontSize = 10;
            chart8.Axes.Add(myLinearAxis8);

            OxyPlot.Wpf.LinearAxis myLinearAxis9 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis9.FontSize = 10;
            chart9.Axes.Add(myLinearAxis9);

            OxyPlot.Wpf.LinearAxis myLinearAxis10 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis10.FontSize = 10;
            chart10.Axes.Add(myLinearAxis10);

            OxyPlot.Wpf.LinearAxis myLinearAxis11 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis11.FontSize = 10;
            chart11.Axes.Add(myLinearAxis11);

            OxyPlot.Wpf.LinearAxis myLinearAxis12 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis12.FontSize = 10;
            chart12.Axes.Add(myLinearAxis12);

            OxyPlot.Wpf.LinearAxis myLinearAxis13 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis13.FontSize = 10;
            chart13.Axes.Add(myLinearAxis13);

            OxyPlot.Wpf.LinearAxis myLinearAxis14 = new OxyPlot.Wpf.LinearAxis();
            myLinearAxis14.FontSize = 10;
            chart14.Axes.Add(myLinearAxis14);
        }

        /// <summary>
        /// Charge les classes qui contiennent les valeurs de temps et les valeurs numérique
        /// </summary>
        private void ChargerGraph()
        {
            // Runs on a worker thread started by LancerTimer or by the tick. The flag is raised
            // first so that a tick arriving during this fetch starts no other one.
            isLoading = true;

            K_Serveur _serveur;
            K_Instance _instance;
            System.Exception _ex = null;

            #region Connexion

            // The connection objects are rebuilt on every fetch from the stored context names. A
            // failure here ends this fetch and stops the timer.
            try
            {
                _serveur = new K_Serveur(_contexteServer);
                _instance = new K_Instance(_contexteInstance, _serveur.Id);
            }
            catch (System.Exception ex)
            {
                // UI work goes through the Dispatcher because this method runs off the UI thread.
                // BeginInvoke lets this thread return and clear isLoading without waiting for the
                // dialog to close.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    KillTimer();
                    ExceptionBox ExceBox = new ExceptionBox(ex, false);
                    ExceBox.ShowDialog();
                }));
                isLoading = false;
                return;
            }

            #endregion

            // The out parameter carries any failure, and it is checked before dt is touched. The
            // row-count check below must also come before dt.Rows[0] is read.
            dt = _instance.GetDashboard(out _ex);

            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    KillTimer();
                    ExceptionBox ExceBox = new ExceptionBox(_ex, false);
                    ExceBox.ShowDialog();
                }));
                isLoading = false;
                return;
            }

            // An empty result is handled like an error: the timer stops and the text is shown with
            // the true flag, the flag this file uses for its other non-error messages.
            if (dt.Rows.Count == 0)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    KillTimer();
                    ExceptionBox ExceBox = new ExceptionBox(new Exception("No data available!"), true);
                    ExceBox.ShowDialog();
                }));
                isLoading = false;
                return;
            }

            // The lists are changed on the UI thread, where the charts and the save also read them.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
            //Impact faible sur les accès disque si les pages en buffer sont moins sollicitées
            listBuffer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["buffercachehitratio"].ToString())));
            // Every counter follows the same steps: add a point stamped with DateTime.Now at that
            // line, trim the list to historyCount, then queue a rebind. int.Parse needs the
            // column's text to be a whole number.
            PurgeListe(ref listBuffer);
            // Queued with BeginInvoke, so it runs after this Invoke returns. The chart gets a new
            // Tuple list copied from the counter list, so later Adds and PurgeListe's sorting
            // leave what the chart already holds unchanged.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph1.ItemsSource = listBuffer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //PLE inférieur à 300 = problème
            listPLE.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["pagelifeexpectency"].ToString())));
            // Each column name, list and MyGraph number belong together. A new counter therefore
            // needs its own list, column read and rebind here, plus matching parameters in
            // BuSauvegarde_Click and LoadBackup and a chart slot in Resize.
            PurgeListe(ref listPLE);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph2.ItemsSource = listPLE.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Traduction de l’activité globale du serveur. Un nombre inférieur à 200 indique un serveur sous-exploité
            listBatchPer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["batchrequestspersecond"].ToString())));
            PurgeListe(ref listBatchPer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph3.ItemsSource = listBatchPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Nombre de compilation sur le nombre de requêtes total. Indique la fréquence de recompilation de vos procédures stockées(SQL Statement Compilations/sec / Batch Requests/sec). Un nombre de 20 compilations par seconde est standard
            listCompilationPer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["compilationspersecond"].ToString())));
            PurgeListe(ref listCompilationPer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph4.ItemsSource = listCompilationPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Nombre de recompilation de procédures stockées
            listRecompilationPer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["recompilationspersecond"].ToString())));
            PurgeListe(ref listRecompilationPer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph5.ItemsSource = listRecompilationPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Nombre de connections
            listUserConnections.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["userconnections"].ToString())));
            PurgeListe(ref listUserConnections);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph6.ItemsSource = listUserConnections.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Nombres d'attentes
            listLockWaitsPer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["lockwaitspersecond"].ToString())));
            PurgeListe(ref listLockWaitsPer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph7.ItemsSource = listLockWaitsPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Fragmentation increment sur insert avec incrément sur clé cluster
            listPageSplitsPer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["pagesplitspersecond"].ToString())));
            PurgeListe(ref listPageSplitsPer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph8.ItemsSource = listPageSplitsPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Nombre de processes bloqués
            listProcessesBlocked.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["processesblocked"].ToString())));
            PurgeListe(ref listProcessesBlocked);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph9.ItemsSource = listProcessesBlocked.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Nombre de checkpoint
            listCheckpointPer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["checkpointpagespersecond"].ToString())));
            PurgeListe(ref listCheckpointPer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph10.ItemsSource = listCheckpointPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Transactions par seconde
            listTransactionPer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["transactionpersecond"].ToString())));
            PurgeListe(ref listTransactionPer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph11.ItemsSource = listTransactionPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Nombre de fois où le processus Lazy Writer déplace les pages modifiées qui ne sont plus utilisées dans le buffer de cache du disque
            listLazyWritePer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["lazywriterpersecond"].ToString())));
            PurgeListe(ref listLazyWritePer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph12.ItemsSource = listLazyWritePer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //Temps d'attente pour la lecture sur disque
            listIoStallReadPer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["iostallreadpersecond"].ToString())));
            PurgeListe(ref listIoStallReadPer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph13.ItemsSource = listIoStallReadPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));

            //temps d'attente pour l'écriture sur disque
            listIoStallWritePer.Add(new KankuruChart.TempsEntier(DateTime.Now, int.Parse(dt.Rows[0]["iostallwritepersecond"].ToString())));
            PurgeListe(ref listIoStallWritePer);
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { MyGraph14.ItemsSource = listIoStallWritePer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList(); }));
            }));

            // Cleared only after the synchronous Invoke returns, so the flag stays set until all
            // fourteen lists have been updated.
            isLoading = false;
        }

        private void BuGo_Click(object sender, RoutedEventArgs e)
        {
            // The tooltip string is the running flag: "Run" means the timer is stopped and "Pause"
            // means it runs. BuOkConfig_Click reads the same strings, so the exact text must be
            // kept in both places.
            if (BuGo.ToolTip.ToString() == "Run")
            {
                LancerTimer();
                System.Drawing.Bitmap R = NorriNix.Properties.Resources.pause;
                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                img.Source = KankuruHelper.loadBitmap(R);
                this.BuGo.Content = img;
                BuGo.ToolTip = "Pause";
            }
            else
            {
                // Stopping cancels only future ticks; a fetch already under way still finishes and
                // updates the charts.
                StoperTimer();
                System.Drawing.Bitmap R = NorriNix.Properties.Resources.lecture;
                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                img.Source = KankuruHelper.loadBitmap(R);
                this.BuGo.Content = img;
                BuGo.ToolTip = "Run";
            }
        }

        private void LancerTimer()
        {
            //une fois au démarrage
            System.Threading.Thread tTime = new System.Threading.Thread(new System.Threading.ThreadStart(ChargerGraph));
            // The first load starts at once unless one is still running, so the charts do not
            // wait a full interval for their first point.
            if (!isLoading)
                tTime.Start();

            //On met en place le timer 
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            // Each call creates a new timer and overwrites the field, so the previous timer must
            // already be stopped. BuGo_Click gets here only from the stopped state, and
            // BuOkConfig_Click calls StoperTimer first.
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // Example: 0 h, 2 min and 30 s give a tick every 150 seconds.
            dispatcherTimer.Interval = new TimeSpan(statusHeure, statusMinute, statusSeconde);

            //je l'enregistre pour killer l'exécution en cas de fermeture du document via le dispatcher
            KankuruHelper.RegisterDispatcherTimer(dispatcherTimer);

            dispatcherTimer.Start();

            System.Drawing.Bitmap R = NorriNix.Properties.Resources.pause;
            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            img.Source = KankuruHelper.loadBitmap(R);
            this.BuGo.Content = img;

            BuGo.ToolTip = "Pause";
        }

        private void StoperTimer()
        {
            // Stops and unregisters the timer only when it is running. A call before any start,
            // with the field null, and a second call in a row both do nothing.
            if (dispatcherTimer != null)
            {
                if (dispatcherTimer.IsEnabled)
                {
                    dispatcherTimer.Stop();
                    //je le supprime aussi de la liste des dispatcher à killer
                    KankuruHelper.UnregisterDispatcherTimer(dispatcherTimer);
                }
            }
        }

        private void KillTimer()
        {
            // Stops the timer and resets the button to its Run state. ChargerGraph's error paths
            // call this through the Dispatcher because it changes BuGo.
            StoperTimer();
            System.Drawing.Bitmap R = NorriNix.Properties.Resources.lecture;
            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            img.Source = KankuruHelper.loadBitmap(R);
            this.BuGo.Content = img;
            BuGo.ToolTip = "Run";
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            //Arrêt du timer si l'objet de la requête n'est plus attaché au parent
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                //je stoppe le timer
                StoperTimer();
                // When the document is closed, the timer stops without the button being reset, and
                // no fetch is started.
                return;
            }

            //on prevoit pas de relance du thread si la trace précédente est encore en cours
            if (!isLoading)
            {
                //j'essaye avec un thread en paramètre de garder la trace de ce thread
                tTime1 = new System.Threading.Thread(new System.Threading.ThreadStart(ChargerGraph));
                // Registered under the document ID; the first thread started in LancerTimer is not
                // registered this way.
                KankuruHelper.RegisterThread(tTime1, _contentId);
                tTime1.Start();
            }
            // Asks WPF to re-evaluate command CanExecute states once per tick, whether or not a
            // fetch was started.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        // Methodes qui permet de speudo-trier une liste pour éviter l'impact sur les performances de RemoveRange entre autre
        private static int CompareDataGraphDate(KankuruChart.TempsEntier c1, KankuruChart.TempsEntier c2)
        {
            // Negating CompareTo sorts newest first. For 10:00:05 against 10:00:04, CompareTo
            // gives 1 and the result is -1, so the later point comes first.
            return c1.datemaj.CompareTo(c2.datemaj) * -1;
        }
        private void PurgeListe(ref List<KankuruChart.TempsEntier> maListe)
        {
            // Nothing changes until Count exceeds historyCount. With 200 and 201 points, the list
            // is sorted newest first and RemoveRange(200, 1) drops the single oldest point. The
            // list then stays newest first, new points are appended at the end, and the next trim
            // sorts it again. A historyCount of 0 empties the list at every call.
            if (maListe.Count > historyCount)
            {
                maListe.Sort(CompareDataGraphDate);
                maListe.RemoveRange(historyCount, maListe.Count - historyCount);
            }
        }

        #endregion

        #region configuration

        private void BuConfig_Click(object sender, RoutedEventArgs e)
        {
            // Opens the settings popup; nothing is applied until OK is pressed.
            modalPopup.ShowModalContent();
        }

        private void BuCancelConfig_Click(object sender, RoutedEventArgs e)
        {
            modalPopup.HideModalContent();
        }

        private void BuOkConfig_Click(object sender, RoutedEventArgs e)
        {
            // Each failed check shows its own error, and the first failing field ends the method
            // with no setting changed and the popup left open.
            if (!isNumeric(TxtStatusHeure.Text))
            {
                return;
            }

            if (!isNumeric(TxtStatusMinute.Text))
            {
                return;
            }

            if (!isNumeric(TxtStatusSeconde.Text))
            {
                return;
            }

            if (!isNumeric(TxtHistoryCount.Text))
            {
                return;
            }

            int h, m, s;
            // Parsed into locals first, so a zero interval leaves the current settings untouched.
            // Blank fields count as 0: three blank fields give TimeSpan.Zero and are rejected,
            // while 0 h 0 min 5 s passes.
            int.TryParse(TxtStatusHeure.Text, out h);
            int.TryParse(TxtStatusMinute.Text, out m);
            int.TryParse(TxtStatusSeconde.Text, out s);
            if (new TimeSpan(h, m, s) == TimeSpan.Zero)
            {
                LblConfigErreur.Content = "The interval must be greater than zero !";
                LblConfigErreur.Visibility = Visibility.Visible;
                return;
            }

            LblConfigErreur.Visibility = Visibility.Hidden;

            // isNumeric has accepted each text, so these parses give the typed value, or 0 for
            // blank text. A blank history field sets historyCount to 0.
            int.TryParse(TxtStatusHeure.Text, out statusHeure);
            int.TryParse(TxtStatusMinute.Text, out statusMinute);
            int.TryParse(TxtStatusSeconde.Text, out statusSeconde);
            int.TryParse(TxtHistoryCount.Text, out historyCount);

            // Re-reads the chart checkboxes, so any change to them takes effect here.
            Resize();

            // A running dashboard is restarted so the new interval applies, and LancerTimer also
            // starts a fetch at once unless one is under way. A paused dashboard uses the new
            // interval at its next Run. The new historyCount applies at each list's next
            // PurgeListe call.
            if (BuGo.ToolTip.ToString() == "Pause")
            {
                StoperTimer();
                LancerTimer();
            }

            modalPopup.HideModalContent();
        }

        /// <summary>
        /// Accepts text only when it parses to a positive int or is exactly "0". Empty or all-blank
        /// text counts as "0" and passes, and the later TryParse then yields 0. Text such as "abc",
        /// "00", " 0 " or a number beyond the int range parses to 0 without being "0", so it is
        /// rejected. On rejection the error label is shown as a side effect.
        /// </summary>
        private bool isNumeric(string valeur)
        {
            bool retour = true;
            if (valeur.Trim() == string.Empty) valeur = "0";

            int myInt = int.MinValue;
            // TryParse sets myInt to 0 when parsing fails, so the int.MinValue start value never
            // survives. The text comparison then tells a real "0" apart from unparsable text.
            int.TryParse(valeur, out myInt);
            // Negative numbers such as "-5" parse but are refused; "+5" and "05" parse to 5 and
            // pass.
            if ((myInt == 0 && valeur != "0") || myInt < 0)
            {
                retour = false;
                LblConfigErreur.Content = "All parameters must be numeric !";
                LblConfigErreur.Visibility = Visibility.Visible;
            }
            return retour;
        }

        #endregion

        #region Sauvegarde

        private void BuSauvegarde_Click(object sender, RoutedEventArgs e)
        {
            // Saves all fourteen lists as one record for this instance, stamped with the current
            // local time, and shows a confirmation when done.
            K_Serveur _serveur;
            K_Instance _instance;
            System.Exception _ex;

            try
            {
                _serveur = new K_Serveur(_contexteServer);
                _instance = new K_Instance(_contexteInstance, _serveur.Id);
            }
            catch (System.Exception ex)
            {
                _ex = ex;
                // Already on the UI thread here, so BeginInvoke only defers the dialog until this
                // handler has returned.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox ExceBox = new ExceptionBox(_ex, false);
                    ExceBox.ShowDialog();
                }));
                return;
            }

            try
            {
                DateTime myDate = DateTime.Now;
                
                // Each list becomes XmlSerializer text for List<TempsEntier>. Written through a
                // StringWriter, the XML declaration names utf-16.
                string strBufferCacheHitRatio = ToXML<KankuruChart.TempsEntier>(listBuffer);
                string strPleLazy = ToXML<KankuruChart.TempsEntier>(listPLE);
                string strBatchRequestsPerSecond = ToXML<KankuruChart.TempsEntier>(listBatchPer);
                string strCompilationsPerSecond = ToXML<KankuruChart.TempsEntier>(listCompilationPer);
                string strRecompilationPerSecond = ToXML<KankuruChart.TempsEntier>(listRecompilationPer);
                string strUserConnections = ToXML<KankuruChart.TempsEntier>(listUserConnections);
                string strLockWaitsPerSeconds = ToXML<KankuruChart.TempsEntier>(listLockWaitsPer);
                string strPageSplitsPerSecond = ToXML<KankuruChart.TempsEntier>(listPageSplitsPer);
                string strProcessesBlocked = ToXML<KankuruChart.TempsEntier>(listProcessesBlocked);
                string strCheckpointPagesPerSecond = ToXML<KankuruChart.TempsEntier>(listCheckpointPer);
                string strTransactionPerSecond = ToXML<KankuruChart.TempsEntier>(listTransactionPer);
                string strLazyWritePerSecond = ToXML<KankuruChart.TempsEntier>(listLazyWritePer);
                string strIoStallReadPerSecond = ToXML<KankuruChart.TempsEntier>(listIoStallReadPer);
                string strIoStallWritePerSecond = ToXML<KankuruChart.TempsEntier>(listIoStallWritePer);



                // The fourteen strings go in a fixed order that must match the out parameters
                // LoadBackup reads. Swapping two would load one counter's points into another
                // counter's chart.
                KankuruLL.K_Configuration.SauvegarderInstanceDashboard(_instance.Id, myDate, strBufferCacheHitRatio, strPleLazy, strBatchRequestsPerSecond, strCompilationsPerSecond, strRecompilationPerSecond, strUserConnections,
                    strLockWaitsPerSeconds, strPageSplitsPerSecond, strProcessesBlocked, strCheckpointPagesPerSecond, strTransactionPerSecond, strLazyWritePerSecond, strIoStallReadPerSecond,
                    strIoStallWritePerSecond);
            }
            catch (System.Exception ex)
            {
                _ex = ex;
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox ExceBox = new ExceptionBox(_ex, false);
                    ExceBox.ShowDialog();
                }));
                return;
            }

            // Reached only when both try blocks succeed. The confirmation uses ExceptionBox with
            // the true flag, like the other non-error messages here.
            ExceptionBox ExceBox2 = new ExceptionBox(new Exception("Trace saved successfully"), true);
            ExceBox2.ShowDialog();
        }

        #endregion

        #region chargement

        private void BuCharge_Click(object sender, RoutedEventArgs e)
        {
            // Lists the saved traces of the current instance in ComboLoad and opens the load
            // popup. Each item keeps the record id as its Tag text and shows the save date.
            K_Serveur _serveur = new K_Serveur(_contexteServer);
            K_Instance _instance = new K_Instance(_contexteInstance, _serveur.Id);

            System.Exception _ex = null;
            System.Data.DataTable dt = _instance.GetSauvegardeInstanceDashboard(out _ex);

            if (_ex != null)
            {
                ExceptionBox ExceBox = new ExceptionBox(_ex, false);
                ExceBox.ShowDialog();
                return;
            }
            else
            {
                // Cleared first, so opening the popup again does not duplicate entries.
                ComboLoad.Items.Clear();

                foreach (System.Data.DataRow r in dt.Rows)
                {
                    System.Windows.Controls.ComboBoxItem cbi = new System.Windows.Controls.ComboBoxItem();
                    cbi.Tag = r["id"].ToString();
                    cbi.Content = r["dateSauvegarde"].ToString();
                    ComboLoad.Items.Add(cbi);
                }

                modalPopupLoad.ShowModalContent();
            }
        }

        private void BuOkLoad_Click(object sender, RoutedEventArgs e)
        {
            // id stays 0 when nothing is selected or the Tag does not parse, and 0 is taken to
            // mean no choice was made.
            int id = 0;
            if (ComboLoad.SelectedIndex != -1)
            {
                int.TryParse((ComboLoad.SelectedItem as System.Windows.Controls.ComboBoxItem).Tag.ToString(), out id);
            }

            if (id == 0)
            {
                ExceptionBox ExceBox = new ExceptionBox(new Exception("You mus select a recorded trace"), true);
                ExceBox.ShowDialog();
                return;
            }

            // The popup closes only after LoadBackup returns.
            LoadBackup(id);

            modalPopupLoad.HideModalContent();
        }

        private void BuCancelLoad_Click(object sender, RoutedEventArgs e)
        {
            modalPopupLoad.HideModalContent();
        }

        private void LoadBackup(int pId)
        {
            // Replaces all fourteen lists with the points of saved record pId and rebinds every
            // chart, on the UI thread. The lists are swapped, not merged, so a running timer's
            // next fetch appends live points to the loaded ones, and PurgeListe then keeps the
            // newest historyCount points of the combined list.
            string strBufferCacheHitRatio;
            string strPleLazy;
            string strBatchRequestsPerSecond;
            string strCompilationsPerSecond;
            string strRecompilationPerSecond;
            string strUserConnections;
            string strLockWaitsPerSeconds;
            string strPageSplitsPerSecond;
            string strProcessesBlocked;
            string strCheckpointPagesPerSecond;
            string strTransactionPerSecond;
            string strLazyWritePerSecond;
            string strIoStallReadPerSecond;
            string strIoStallWritePerSecond;

            // The out parameters come back in the same order BuSauvegarde_Click passed them in,
            // and each string goes to the list at the same position below.
            K_Configuration.ChargerInstanceDashboard(pId, out strBufferCacheHitRatio, out strPleLazy, out strBatchRequestsPerSecond, out strCompilationsPerSecond, out strRecompilationPerSecond, out strUserConnections,
                out strLockWaitsPerSeconds, out strPageSplitsPerSecond, out strProcessesBlocked, out strCheckpointPagesPerSecond, out strTransactionPerSecond, out strLazyWritePerSecond, out strIoStallReadPerSecond,
                out strIoStallWritePerSecond);

            // A null or empty string gives an empty list, so a counter with no saved text shows an
            // empty chart.
            listBuffer = FromXML<KankuruChart.TempsEntier>(strBufferCacheHitRatio);
            listPLE = FromXML<KankuruChart.TempsEntier>(strPleLazy);
            listBatchPer = FromXML<KankuruChart.TempsEntier>(strBatchRequestsPerSecond);
            listCompilationPer = FromXML<KankuruChart.TempsEntier>(strCompilationsPerSecond);
            listRecompilationPer = FromXML<KankuruChart.TempsEntier>(strRecompilationPerSecond);
            listUserConnections = FromXML<KankuruChart.TempsEntier>(strUserConnections);
            listLockWaitsPer = FromXML<KankuruChart.TempsEntier>(strLockWaitsPerSeconds);
            listPageSplitsPer = FromXML<KankuruChart.TempsEntier>(strPageSplitsPerSecond);
            listProcessesBlocked = FromXML<KankuruChart.TempsEntier>(strProcessesBlocked);
            listCheckpointPer = FromXML<KankuruChart.TempsEntier>(strCheckpointPagesPerSecond);
            listTransactionPer = FromXML<KankuruChart.TempsEntier>(strTransactionPerSecond);
            listLazyWritePer = FromXML<KankuruChart.TempsEntier>(strLazyWritePerSecond);
            listIoStallReadPer = FromXML<KankuruChart.TempsEntier>(strIoStallReadPerSecond);
            listIoStallWritePer = FromXML<KankuruChart.TempsEntier>(strIoStallWritePerSecond);

            // Bound directly because this already runs on the UI thread, with the same Tuple
            // projection ChargerGraph uses.
            MyGraph1.ItemsSource = listBuffer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph2.ItemsSource = listPLE.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph3.ItemsSource = listBatchPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph4.ItemsSource = listCompilationPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph5.ItemsSource = listRecompilationPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph6.ItemsSource = listUserConnections.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph7.ItemsSource = listLockWaitsPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph8.ItemsSource = listPageSplitsPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph9.ItemsSource = listProcessesBlocked.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph10.ItemsSource = listCheckpointPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph11.ItemsSource = listTransactionPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph12.ItemsSource = listLazyWritePer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph13.ItemsSource = listIoStallReadPer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
            MyGraph14.ItemsSource = listIoStallWritePer.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
        }

        private static List<KankuruChart.TempsEntier> FromXML<TempsEntier>(string xml)
        {
            // Turns text made by ToXML back into a list. Null or empty text gives an empty list,
            // and text XmlSerializer cannot read makes Deserialize throw.
            if (String.IsNullOrEmpty(xml))
                return new List<KankuruChart.TempsEntier>();

            // Every "DataGraph" in the text becomes "TempsEntier", so a root ArrayOfDataGraph with
            // DataGraph items reads as ArrayOfTempsEntier with TempsEntier items, the names
            // XmlSerializer expects for this list type.
            xml = xml.Replace("DataGraph", "TempsEntier");

            using (StringReader stringReader = new StringReader(xml))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<KankuruChart.TempsEntier>));
                return (List<KankuruChart.TempsEntier>)serializer.Deserialize(stringReader);
            }
        }

        private string ToXML<TempsEntier>(List<KankuruChart.TempsEntier> obj)
        {
            // An empty list serializes to a root element with no items, which FromXML reads back
            // as an empty list.
            using (StringWriter stringWriter = new StringWriter(new StringBuilder()))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<KankuruChart.TempsEntier>));
                serializer.Serialize(stringWriter, obj);
                return stringWriter.ToString();
            }
        }

        #endregion

        private void Resize()
        {
            //Colonnes
            System.Windows.GridLength myGridLengthStar = new System.Windows.GridLength(1, GridUnitType.Star);
            // A checked chart gets a one-star column, so the visible charts in a grid share its
            // width equally; three checked gives each a third. An unchecked chart gets a 0-pixel
            // column and is hidden. IsChecked.Value needs every checkbox to be checked or
            // unchecked, never null.
            System.Windows.GridLength myGridLengthPixel = new System.Windows.GridLength(0, GridUnitType.Pixel);

            // Column index and chart number match only up to chart 5: columns 5 and 6 of
            // GridChart1 hold chart11 and chart12.
            if (Cb1.IsChecked.Value)
            {
                GridChart1.ColumnDefinitions[0].Width = myGridLengthStar;
                chart1.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart1.ColumnDefinitions[0].Width = myGridLengthPixel;
                chart1.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb2.IsChecked.Value)
            {
                GridChart1.ColumnDefinitions[1].Width = myGridLengthStar;
                chart2.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart1.ColumnDefinitions[1].Width = myGridLengthPixel;
                chart2.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb3.IsChecked.Value)
            {
                GridChart1.ColumnDefinitions[2].Width = myGridLengthStar;
                chart3.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart1.ColumnDefinitions[2].Width = myGridLengthPixel;
                chart3.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb4.IsChecked.Value)
            {
                GridChart1.ColumnDefinitions[3].Width = myGridLengthStar;
                chart4.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart1.ColumnDefinitions[3].Width = myGridLengthPixel;
                chart4.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb5.IsChecked.Value)
            {
                GridChart1.ColumnDefinitions[4].Width = myGridLengthStar;
                chart5.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart1.ColumnDefinitions[4].Width = myGridLengthPixel;
                chart5.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb11.IsChecked.Value)
            {
                GridChart1.ColumnDefinitions[5].Width = myGridLengthStar;
                chart11.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart1.ColumnDefinitions[5].Width = myGridLengthPixel;
                chart11.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb12.IsChecked.Value)
            {
                GridChart1.ColumnDefinitions[6].Width = myGridLengthStar;
                chart12.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart1.ColumnDefinitions[6].Width = myGridLengthPixel;
                chart12.Visibility = System.Windows.Visibility.Hidden;
            }

            //Lignes
            if (Cb1.IsChecked.Value == false && Cb2.IsChecked.Value == false && Cb3.IsChecked.Value == false && Cb4.IsChecked.Value == false && Cb5.IsChecked.Value == false && Cb11.IsChecked.Value == false && Cb12.IsChecked.Value == false)
            {
                // Row 0 of GridChart collapses only when all seven checkboxes of the first group
                // are unchecked.
                GridChart.RowDefinitions[0].Height = myGridLengthPixel;
            }
            else
            {
                GridChart.RowDefinitions[0].Height = myGridLengthStar;
            }

            //Colonnes
            if (Cb6.IsChecked.Value)
            {
                // Second group: columns 0 to 6 of GridChart2 hold charts 6 to 10, then 13 and 14.
                GridChart2.ColumnDefinitions[0].Width = myGridLengthStar;
                chart6.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart2.ColumnDefinitions[0].Width = myGridLengthPixel;
                chart6.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb7.IsChecked.Value)
            {
                GridChart2.ColumnDefinitions[1].Width = myGridLengthStar;
                chart7.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart2.ColumnDefinitions[1].Width = myGridLengthPixel;
                chart7.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb8.IsChecked.Value)
            {
                GridChart2.ColumnDefinitions[2].Width = myGridLengthStar;
                chart8.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart2.ColumnDefinitions[2].Width = myGridLengthPixel;
                chart8.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb9.IsChecked.Value)
            {
                GridChart2.ColumnDefinitions[3].Width = myGridLengthStar;
                chart9.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart2.ColumnDefinitions[3].Width = myGridLengthPixel;
                chart9.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb10.IsChecked.Value)
            {
                GridChart2.ColumnDefinitions[4].Width = myGridLengthStar;
                chart10.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart2.ColumnDefinitions[4].Width = myGridLengthPixel;
                chart10.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb13.IsChecked.Value)
            {
                GridChart2.ColumnDefinitions[5].Width = myGridLengthStar;
                chart13.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart2.ColumnDefinitions[5].Width = myGridLengthPixel;
                chart13.Visibility = System.Windows.Visibility.Hidden;
            }

            if (Cb14.IsChecked.Value)
            {
                GridChart2.ColumnDefinitions[6].Width = myGridLengthStar;
                chart14.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GridChart2.ColumnDefinitions[6].Width = myGridLengthPixel;
                chart14.Visibility = System.Windows.Visibility.Hidden;
            }

            //Lignes
            if (Cb6.IsChecked.Value == false && Cb7.IsChecked.Value == false && Cb8.IsChecked.Value == false && Cb9.IsChecked.Value == false && Cb10.IsChecked.Value == false && Cb13.IsChecked.Value == false && Cb14.IsChecked.Value == false)
            {
                // The same rule for the second group. With both groups unchecked, both rows are 0
                // pixels high.
                GridChart.RowDefinitions[1].Height = myGridLengthPixel;
            }
            else
            {
                GridChart.RowDefinitions[1].Height = myGridLengthStar;
            }
        }
    }
}
