/*
 * Shows replication monitoring for one server instance in a WPF control: a subscription list,
 * transaction counts, error counts, per-subscription articles and a delivery rate and latency
 * chart. ChargerGrid resolves the server and instance, reads the date range and series choices
 * from the pickers and check boxes, and then starts four background threads. One of those threads
 * loads the distribution database list and then the chart data. Each Async method shows its busy
 * indicator through the Dispatcher, fetches a DataTable through K_Instance on the worker thread,
 * and posts the results and any error dialog back to the UI thread. Results pass between threads
 * through the DataTable and list fields, and selecting a subscription row starts a further thread
 * for its articles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using KankuruLL;
using KankuruChart;


using OxyPlot;


namespace NorriNix.controles
{
    public partial class Replication : UserControl
    {
        #region variables
        /// <summary>
        /// Server and instance names that every loader passes to K_Serveur and K_Instance. They are
        /// set either by the three-argument constructor or, once, by ChargerContexte.
        /// </summary>
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// True once the two names above are set; after that ChargerContexte no longer reads
        /// MyContext, so the pair stays fixed for the control's lifetime.
        /// </summary>
        private bool _isContextLoaded = false;
        /// <summary>
        /// Distribution database whose statistics are charted. ChargerComboDb sets it to the first
        /// database found, and BuLoaderStats_Click sets it to the combo box selection.
        /// </summary>
        private string databaseName = string.Empty;
        /// <summary>
        /// Start and end of the statistics range, built by CalculPlageDate from the date and time
        /// pickers before any stats thread starts.
        /// </summary>
        private DateTime _dateDebut;
        private DateTime _dateFin;
        /// <summary>
        /// Key passed to KankuruHelper.RegisterThread with every thread this control starts.
        /// </summary>
        private string _contentId = string.Empty;
        /// <summary>
        /// Tables filled on worker threads and read back inside Dispatcher callbacks: dt holds
        /// subscriptions, dtStat statistics, dtError all returned errors and dt2h only the errors
        /// from the last two hours.
        /// </summary>
        DataTable dt;
        DataTable dtStat;
        DataTable dtError;
        DataTable dt2h;
        DataTable dtArticles;
        DataTable dtTransactions;
        /// <summary>
        /// Chart points built from dtStat, one per row, in the order of its rows.
        /// </summary>
        List<TempsEntier> listRate;
        List<TempsEntier> listLatency;
        /// <summary>
        /// Snapshot of the latency and rate check boxes taken in CalculPlageDate, so the worker's
        /// UI callback uses the choice made when loading began.
        /// </summary>
        bool isLatency, isRate;

        /// <summary>
        /// Subscriber and database of the last selected subscription row, written by kdg_RowSelect
        /// and passed to GetReplicationArticles.
        /// </summary>
        string subscriber;
        string database;

        #endregion

        /// <summary>
        /// Constructor without a server context. _isContextLoaded stays false, so the first
        /// ChargerContexte call takes the server and instance from MyContext. Default picker values
        /// are set here so CalculPlageDate has dates to read.
        /// </summary>
        public Replication(string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;

            InitGraph();

            FixerValeurDefaut();

            // Selecting a row in the subscription grid loads that subscription's articles on a new
            // thread.
            kdg.RowSelect += new EventHandler(kdg_RowSelect);
        }

        /// <summary>
        /// Constructor with an explicit server and instance. Marking the context as loaded keeps
        /// ChargerContexte from replacing these names with MyContext values.
        /// </summary>
        public Replication(string pServer, string pInstance,string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;

            _contexteServer = pServer;
            _contexteInstance = pInstance;
            _isContextLoaded = true;

            InitGraph();

            FixerValeurDefaut();

            kdg.RowSelect += new EventHandler(kdg_RowSelect);
        }

        /// <summary>
        /// Adds a bottom date axis stepped in days and a linear value axis to the replication
        /// chart. It is called once per constructor, so the axes are added only once.
        /// </summary>
        void InitGraph()
        {
            var dateTimeAxis1 = new OxyPlot.Wpf.DateTimeAxis
            {
                MajorGridlineStyle = LineStyle.Solid,
                Position = AxisPosition.Bottom,
                IntervalType = DateTimeIntervalType.Days,
                FontSize = 10
            };


            MyChartReplication.Axes.Add(dateTimeAxis1);

            var linearAxis1 = new OxyPlot.Wpf.LinearAxis { FontSize = 10 };
            MyChartReplication.Axes.Add(linearAxis1);
        }


        /// <summary>
        /// Entry point for a full refresh. The context and date range are resolved here on the UI
        /// thread before the threads start, because the workers read these fields and WPF pickers
        /// may only be read on the Dispatcher thread. The stats chart is loaded by the second
        /// thread after it finds a distribution database; articles are loaded later, on row
        /// selection.
        /// </summary>
        public void ChargerGrid()
        {
            ChargerContexte();

            CalculPlageDate();

            // Each loader gets its own thread, so they run in parallel and their UI updates arrive
            // in whatever order they finish.
            Thread t = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start();

            Thread t2 = new Thread(ChargerComboDb);
            KankuruHelper.RegisterThread(t2, _contentId);
            t2.Start();

            Thread t3 = new Thread(AsyncChargerError);
            KankuruHelper.RegisterThread(t3, _contentId);
            t3.Start();

            Thread t4 = new Thread(AsyncChargerGridTransactions);
            KankuruHelper.RegisterThread(t4, _contentId);
            t4.Start();
        }

        /// <summary>
        /// Reads MyContext only the first time; later calls keep the names already stored.
        /// </summary>
        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _isContextLoaded = true;
            }
        }

        /// <summary>
        /// Refresh button; reruns the whole load, including context, date range and all four
        /// threads.
        /// </summary>
        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }







        #region Liste des replicouchebe
        /// <summary>
        /// Runs on a worker thread. The busy indicator is shown and hidden through BeginInvoke
        /// because WPF controls may only be touched on the Dispatcher thread. If the load throws,
        /// dt keeps its previous value, so the final callback binds that older table again; if no
        /// table was ever loaded, the grid is left unchanged.
        /// </summary>
        void AsyncChargerGrid()
        {
            // Posted asynchronously, so the worker does not wait for the indicator to appear
            // before starting the query.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                       new Action
                                           (
                                               delegate()
                                               {
                                                   busyAnimation.Visibility = Visibility.Visible;
                                               }
                                           )
                                   );

            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                        new Action
                                            (
                                                delegate()
                                                {
                                                    if (dt != null)
                                                    {
                                                        kdg.dt = dt;

                                                        // After binding, the first row is selected; after
                                                        // sorting, that is the row with the highest
                                                        // Undelivered value.
                                                        if (kdg.dg.Items.Count > 0)
                                                        {
                                                            kdg.dg.SelectedItem = kdg.dg.Items[0];
                                                        }
                                                    }
                                                    // Hidden in every case, whether or not a table was
                                                    // loaded.
                                                    busyAnimation.Visibility = Visibility.Collapsed;
                                                }
                                            )
                                    );
        }

        /// <summary>
        /// Fetches the subscription list. A non-empty table is sorted by Undelivered, then
        /// Delivered, both descending. An empty table leads to a distributor lookup that tells the
        /// user where to run the tool. Errors reported through the out parameter are shown, but the
        /// table is still returned, while thrown exceptions go back to AsyncChargerGrid.
        /// </summary>
        private DataTable _chargerGrid()
        {
            try
            {
                K_Serveur server = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance,server.Id);
                Exception _ex = null;

                DataTable dt = instance.GetReplication(out _ex);

                if (dt.Rows.Count > 0)
                {
                    // Sorting the DefaultView and calling ToTable yields a new table in sorted
                    // order. For example, rows with Undelivered 0, 12, 12 and Delivered 5, 3, 9
                    // come out as (12,9), (12,3), (0,5).
                    DataView dataView = dt.DefaultView;
                    dataView.Sort = "Undelivered DESC, Delivered DESC";
                    dt = dataView.ToTable();

                }
                else
                {
                    // From here on, _ex holds the result of this lookup, and that is what the
                    // check below reports.
                    string nomDistributeur = instance.GetDistributor(out _ex);

                    // A null or empty name means no distributor is known, so the user is only told
                    // that no replication data exists.
                    if (string.IsNullOrEmpty(nomDistributeur))
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(new Exception("No replication information found. Try to use this tool on a distributor"), true);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(new Exception(string.Format("You must use this tool on the distributor : {0}",nomDistributeur)), true);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
                    }
                }

                // Out-parameter errors are shown without aborting, and the caller still gets dt.
                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(_ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
                }

                return dt;

            }
            catch (Exception ex)
            {

                throw ex;
            }
        }


        #endregion

        #region stats
        /// <summary>
        /// Loads delivery statistics for the range from _dateDebut to _dateFin in databaseName and
        /// feeds both chart series. BuLoaderStats_Click calls it on its own thread, while
        /// ChargerComboDb calls it directly on the same thread.
        /// </summary>
        void AsyncChargerGridStats()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                       new Action
                                           (
                                               delegate()
                                               {
                                                   busyAnimationStats.Visibility = Visibility.Visible;
                                               }
                                           )
                                   );

            try
            {
                dtStat = _chargerGridStats();
               
                // New lists replace the previous ones before any row is parsed.
                listRate = new List<TempsEntier>();
                listLatency = new List<TempsEntier>();
                // Each row gives one point to each list at the same time stamp, taken from column
                // dt. For example, a row with rate 120 and latency 35 adds 35 to listLatency and
                // 120 to listRate. int.Parse and DateTime.Parse throw on empty or non-numeric
                // text, which lands in the catch below with the lists only partly filled.
                foreach (DataRow dr in dtStat.Rows)
                {
                    int rate = int.Parse(dr["Average Delivery Rate"].ToString());
                    int latency = int.Parse(dr["Average Delivery Latency"].ToString());
                    listLatency.Add(new TempsEntier { datemaj = DateTime.Parse(dr["dt"].ToString()), valeur = latency});
                    listRate.Add(new TempsEntier { datemaj = DateTime.Parse(dr["dt"].ToString()), valeur = rate });
                }


            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                        new Action
                                            (
                                                delegate()
                                                {
                                                    // Uses the check box snapshot from CalculPlageDate.
                                                    // An unchecked series is hidden, not cleared.
                                                    if (isLatency)
                                                    {
                                                        // Projects each point into an object with date and
                                                        // value properties for the series' ItemsSource.
                                                        GraphLatency.ItemsSource = listLatency.Select(r => new { date = r.datemaj, value = r.valeur }).ToList();
                                                        GraphLatency.Visibility = Visibility.Visible;
                                                    }
                                                    else
                                                    {
                                                        GraphLatency.Visibility = Visibility.Collapsed;
                                                    }

                                                    if (isRate)
                                                    {
                                                        GraphRate.ItemsSource = listRate.Select(r => new { date = r.datemaj, value = r.valeur }).ToList();
                                                        GraphRate.Visibility = Visibility.Visible;
                                                    }
                                                    else
                                                    {
                                                        GraphRate.Visibility = Visibility.Collapsed;
                                                    }
                                                    busyAnimationStats.Visibility = Visibility.Collapsed;
                                                }
                                            )
                                    );
        }

        /// <summary>
        /// Fetches statistics for the current range and database. An out-parameter error is shown,
        /// and the result is still returned.
        /// </summary>
        private DataTable _chargerGridStats()
        {
            try
            {
                K_Serveur server = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance, server.Id);
                Exception _ex = null;

                // The range and database come from fields set on the UI thread before this thread
                // started.
                DataTable dt = instance.GetReplicationStats(out _ex, _dateDebut, _dateFin, databaseName);

                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(_ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
                }

                return dt;

            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        #endregion

        #region Gestion de la Transaction Latency
        /// <summary>
        /// Same shape as AsyncChargerGrid, but for the transaction grid. On failure, dtTransactions
        /// keeps its previous value, and the final callback binds that value again.
        /// </summary>
        void AsyncChargerGridTransactions()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                       new Action
                                           (
                                               delegate()
                                               {
                                                   busyAnimationTransactions.Visibility = Visibility.Visible;
                                               }
                                           )
                                   );

            try
            {
                dtTransactions = _chargerGridTransactions();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                        new Action
                                            (
                                                delegate()
                                                {
                                                    if (dtTransactions != null)
                                                    {
                                                        kdgTransactions.dt = dtTransactions;
                                                    }
                                                    busyAnimationTransactions.Visibility = Visibility.Collapsed;
                                                }
                                            )
                                    );
        }


        /// <summary>
        /// Fetches per-subscription transaction counts and sorts them by Transactions Count,
        /// highest first.
        /// </summary>
        private DataTable _chargerGridTransactions()
        {
            try
            {
                K_Serveur server = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance, server.Id);
                Exception _ex = null;

                DataTable dt = instance.GetReplicationTransactions(out _ex);

                if (dt.Rows.Count > 0)
                {
                    DataView dataView = dt.DefaultView;
                    // Brackets are required in the sort expression because the column name
                    // contains a space.
                    dataView.Sort = "[Transactions Count] DESC";
                    dt = dataView.ToTable();
                }

                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(_ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
                }

                return dt;

            }
            catch (Exception ex)
            {

                throw ex;
            }
        }


        #endregion




        #region Gestion des Articles
        /// <summary>
        /// Started from kdg_RowSelect. Loads the articles of the subscription stored in subscriber
        /// and database into the articles grid.
        /// </summary>
        void AsyncChargerGridArticles()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                       new Action
                                           (
                                               delegate()
                                               {
                                                   busyAnimationArticles.Visibility = Visibility.Visible;
                                               }
                                           )
                                   );

            try
            {
                dtArticles = _chargerGridArticles();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                        new Action
                                            (
                                                delegate()
                                                {
                                                    if (dtArticles != null)
                                                    {
                                                        kdgArticles.dt = dtArticles;
                                                    }
                                                    busyAnimationArticles.Visibility = Visibility.Collapsed;
                                                }
                                            )
                                    );
        }


        /// <summary>
        /// Fetches articles for the selected subscriber and database and sorts them by Commands
        /// Count, descending; the column name is bracketed because it contains a space.
        /// </summary>
        private DataTable _chargerGridArticles()
        {
            try
            {
                K_Serveur server = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance, server.Id);
                Exception _ex = null;

                DataTable dt = instance.GetReplicationArticles(subscriber, database, out _ex);

                if (dt.Rows.Count > 0)
                {
                    DataView dataView = dt.DefaultView;
                    dataView.Sort = "[Commands Count] DESC";
                    dt = dataView.ToTable();
                }

                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(_ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
                }

                return dt;

            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        #endregion




        /// <summary>
        /// Runs on its own thread. It loads the distribution database list, charts the first
        /// database's statistics and then fills the combo box. The stats indicator is shown at the
        /// start and hidden in finally, on every path.
        /// </summary>
        private void ChargerComboDb()
        {
            try
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                       new Action
                                           (
                                               delegate()
                                               {
                                                   busyAnimationStats.Visibility = Visibility.Visible;

                                               }
                                           )
                                   );

                K_Serveur server = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance, server.Id);
                Exception _ex = null;

                // Each call builds fresh K_Serveur and K_Instance objects from the stored names,
                // as every loader here does.
                List<string> listDB = instance.GetDistributionDB(out _ex);

                if (_ex != null)
                {

                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        busyAnimationStats.Visibility = Visibility.Collapsed;
                                                        ExceptionBox eb = new ExceptionBox(_ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
                }
                else
                {

                    // When at least one database exists, the first one is charted right away on
                    // this same thread, so the chart callbacks are queued before the combo box
                    // callback below.
                    if (listDB.Count > 0)
                    {
                        databaseName = listDB[0];
                        AsyncChargerGridStats();
                    }

                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        // Selecting index 0 matches databaseName, so a later
                                                        // stats button click uses the same database unless
                                                        // the user picks another.
                                                        ComboDb.ItemsSource = listDB;

                                                        if (listDB.Count > 0)
                                                        {
                                                            ComboDb.SelectedIndex = 0;
                                                        }
                                                    }
                                                )
                                       );
                }
                // The finally block still runs after these returns and queues the indicator hide.
                return;


            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                          new Action
                                              (
                                                  delegate()
                                                  {
                                                      busyAnimationStats.Visibility = Visibility.Collapsed;
                                                      ExceptionBox eb = new ExceptionBox(ex, false);
                                                      eb.ShowDialog();
                                                  }
                                              )
                                     );
                return;
            }
            finally
            {
                // Hides the stats indicator after success, an out-parameter error or an exception.
                // When AsyncChargerGridStats has run, it has already queued its own hide.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        busyAnimationStats.Visibility = Visibility.Collapsed;
                                                    }
                                                )
                                       );
            }
        }

        /// <summary>
        /// Default range runs from 48 hours ago to one day ahead. At 14:30, the start is two days
        /// back with hour 14 and the end is tomorrow with hour 14; only the hour is passed to the
        /// time pickers.
        /// </summary>
        private void FixerValeurDefaut()
        {
            DateTime dateDebut = DateTime.Now.AddHours(-48);
            datePickerMin.SelectedDate = dateDebut.Date;
            timePickerMin.SetTime(dateDebut.Hour.ToString());

            DateTime dateFin = DateTime.Now.AddDays(1);
            datePickerMax.SelectedDate = dateFin.Date;
            timePickerMax.SetTime(dateFin.Hour.ToString());
        }


        /// <summary>
        /// Combines each picker's date with its time picker's hour and minute; for example, a date
        /// at midnight plus hour 14 and minute 30 gives 14:30 that day. The casts and .Value throw
        /// InvalidOperationException if a date picker is empty or a check box is indeterminate.
        /// </summary>
        private void CalculPlageDate()
        {
            _dateDebut = (DateTime)datePickerMin.SelectedDate;
            _dateDebut = _dateDebut.AddHours(timePickerMin.getHeure());
            _dateDebut = _dateDebut.AddMinutes(timePickerMin.getMinute());

            _dateFin = (DateTime)datePickerMax.SelectedDate;
            _dateFin = _dateFin.AddHours(timePickerMax.getHeure());
            _dateFin = _dateFin.AddMinutes(timePickerMax.getMinute());

            isLatency = CBLatency.IsChecked.Value;
            isRate = CBRate.IsChecked.Value;
        }

        /// <summary>
        /// Reloads only the chart for the selected database, on a new thread, and does nothing
        /// while the combo box is empty. It relies on an item being selected, and ChargerComboDb
        /// ensures this by selecting the first entry.
        /// </summary>
        private void BuLoaderStats_Click(object sender, EventArgs e)
        {
            ChargerContexte();

            CalculPlageDate();

            if (ComboDb.Items.Count > 0)
            {
                databaseName = ComboDb.SelectedItem.ToString();
                Thread t = new Thread(AsyncChargerGridStats);
                KankuruHelper.RegisterThread(t, _contentId);
                t.Start();
            }

        }


        #region gestion des erreurs
        /// <summary>
        /// Loads replication errors and derives two views: dtError holds every returned row, and
        /// dt2h holds only rows whose time is within the last two hours. Both are sorted newest
        /// first. The final callback colours the two summary panels and binds both error grids.
        /// </summary>
        void AsyncChargerError()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                       new Action
                                           (
                                               delegate()
                                               {
                                                   busyAnimationError.Visibility = Visibility.Visible;
                                               }
                                           )
                                   );

            try
            {
                dtError = _chargerError();
                // The copy keeps dtError intact while rows are removed from dt2h.
                dt2h = dtError.Copy();

                // Rows are collected first and removed afterwards, because removing from Rows
                // while enumerating it throws.
                List<DataRow> listToDelete = new List<DataRow>();
                foreach (DataRow dr in dt2h.Rows)
                {
                    // The cutoff is two hours before the current moment. At 10:00, a row at 07:59
                    // is dropped and a row at 08:30 is kept.
                    if (DateTime.Parse(dr["time"].ToString()) < DateTime.Now.AddHours(-2))
                    {
                        listToDelete.Add(dr);
                    }
                }

                foreach (DataRow dr in listToDelete)
                {
                    dt2h.Rows.Remove(dr);
                }
               

                // Sorting is skipped for empty tables; ToTable on the sorted view returns a new
                // table that replaces the field.
                if (dtError.Rows.Count > 0)
                {
                    DataView dataView = dtError.DefaultView;
                    dataView.Sort = "time DESC";
                    dtError = dataView.ToTable();
                }

                if (dt2h.Rows.Count > 0)
                {
                    DataView dataView = dt2h.DefaultView;
                    dataView.Sort = "time DESC";
                    dt2h = dataView.ToTable();
                }


            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                        new Action
                                            (
                                                delegate()
                                                {
                                                    // dt2h stays null until a load has got as far as the
                                                    // copy, and while it is null the panels and grids
                                                    // are left untouched.
                                                    if (dt2h != null)
                                                    {
                                                        // Recent errors show green with 0 when there are
                                                        // none and red with the count otherwise; exactly
                                                        // 1000 rows is shown as 1000+.
                                                        if (dt2h.Rows.Count == 0)
                                                        {
                                                            GridError1.Background = Brushes.Green;
                                                            (HLError.Inlines.FirstOrDefault() as Run).Text = "0";
                                                        }
                                                        else if (dt2h.Rows.Count == 1000)
                                                        {
                                                            GridError1.Background = Brushes.Red;
                                                            (HLError.Inlines.FirstOrDefault() as Run).Text = "1000+";

                                                        }
                                                        else
                                                        {
                                                            GridError1.Background = Brushes.Red;
                                                            (HLError.Inlines.FirstOrDefault() as Run).Text = dt2h.Rows.Count.ToString();
                                                        }

                                                        // All returned errors use the same scheme, but with
                                                        // orange instead of red.
                                                        if (dtError.Rows.Count == 0)
                                                        {
                                                            GridError2.Background = Brushes.Green;

                                                            (HLError2.Inlines.FirstOrDefault() as Run).Text = "0";

                                                        }
                                                        else if (dtError.Rows.Count == 1000)
                                                        {
                                                            GridError2.Background = Brushes.Orange;

                                                            (HLError2.Inlines.FirstOrDefault() as Run).Text = "1000+";

                                                        }
                                                        else
                                                        {
                                                            GridError2.Background = Brushes.Orange;
                                                            (HLError2.Inlines.FirstOrDefault() as Run).Text = dtError.Rows.Count.ToString();

                                                        }

                                                        // Both grids receive the newest-first tables built
                                                        // above.
                                                        kdgError2h.dt = dt2h;
                                                        kdgError24h.dt = dtError;
                                                    }

                                                    busyAnimationError.Visibility = Visibility.Collapsed;
                                                }
                                            )
                                    );
        }

        /// <summary>
        /// Fetches errors. As in the other loaders, an out-parameter error is shown and the table
        /// is still returned; a null table would make the caller's Copy throw.
        /// </summary>
        private DataTable _chargerError()
        {
            try
            {
                K_Serveur server = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance, server.Id);
                Exception _ex = null;

                DataTable dt = instance.GetReplicationError(out _ex);


                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                            new Action
                                                (
                                                    delegate()
                                                    {
                                                        ExceptionBox eb = new ExceptionBox(_ex, false);
                                                        eb.ShowDialog();
                                                    }
                                                )
                                       );
                }

                return dt;

            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        #endregion

        /// <summary>
        /// The two hyperlinks open the popups for recent and all errors, and the two close buttons
        /// hide them.
        /// </summary>
        private void HLError_Click(object sender, RoutedEventArgs e)
        {
            modalPopup2h.ShowModalContent();
        }

        private void HLError2_Click(object sender, RoutedEventArgs e)
        {
            modalPopup24h.ShowModalContent();
        }

        private void BuClose2h_Click(object sender, RoutedEventArgs e)
        {
            modalPopup2h.HideModalContent();
        }

        private void BuClose24h_Click(object sender, RoutedEventArgs e)
        {
            modalPopup24h.HideModalContent();
        }

        /// <summary>
        /// Handles the subscription grid's RowSelect. It reads Subscriber and Database from the
        /// selected DataRowView and starts a thread to load that subscription's articles. Nothing
        /// happens if the sender is not a KankuruDataGrid or if no DataRowView is selected.
        /// </summary>
        private void kdg_RowSelect(object sender, EventArgs e)
        {


            KankuruDataGrid _kdg = sender as KankuruDataGrid;

            
                if (_kdg != null)
                {
                    DataGrid _dg = _kdg.dg;
                  
                        if (_dg != null && _dg.SelectedItem is DataRowView )
                        {
                            DataRowView _dr = _dg.SelectedItem as DataRowView;

                            // Stored in fields because the thread entry point takes no arguments;
                            // AsyncChargerGridArticles reads them when it runs.
                            subscriber = _dr["Subscriber"].ToString();
                            database = _dr["Database"].ToString();


                            Thread t = new Thread(AsyncChargerGridArticles);
                            KankuruHelper.RegisterThread(t, _contentId);
                            t.Start();
                        }
                    }
                
        }
    }
}
