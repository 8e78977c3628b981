/*
 * Shows SQL Server CPU usage for one instance in a grid and several charts. The three-argument
 * constructor starts loading at once on a worker thread, while the single-argument one waits until
 * ChargerGrid is called, which first takes server and instance from MyContext. AsyncChargerGrid
 * runs off the UI thread. It reads per-database CPU percentages through _chargerGrid, then reads a
 * CPU history through a second SMO connection, and passes every control update back to the UI
 * dispatcher. If either read fails, it shows an ExceptionBox, hides the busy indicator and stops
 * the load.
 */
using KankuruChart;
using KankuruLL;
using KMO;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for DatabaseCpuUsage.xaml.
    /// </summary>
    public partial class DatabaseCpuUsage : UserControl
    {
        /// <summary>
        /// Once true, ChargerContexte keeps the current server and instance instead of reading
        /// MyContext; the three-argument constructor sets it so that its explicit values are never
        /// overwritten.
        /// </summary>
        private bool _isContextLoaded;
        private String _contexteServer = String.Empty;
        private String _contexteInstance = String.Empty;
        /// <summary>
        /// Passed with each worker thread to KankuruHelper.RegisterThread.
        /// </summary>
        private String _contentId = String.Empty;

        /// <summary>
        /// Leaves server and instance empty; nothing is loaded until ChargerGrid runs.
        /// </summary>
        public DatabaseCpuUsage(String pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            InitGraph();
        }

        public DatabaseCpuUsage(String pServeur, String pInstance, String pContentId)
        {
            try
            {
                InitializeComponent();
                _contentId = pContentId;
                _contexteServer = pServeur;
                _contexteInstance = pInstance;
                _isContextLoaded = true;
                InitGraph();
                // The load runs on its own thread so the SMO queries do not block the UI; errors
                // raised inside that thread are handled in AsyncChargerGrid, not by this catch.
                System.Threading.Thread t = new System.Threading.Thread(AsyncChargerGrid);
                KankuruHelper.RegisterThread(t, _contentId);
                t.Start();
            }
            catch (Exception ex)
            {
                ExceptionBox ex2 = new ExceptionBox(ex, false);
                ex2.ShowDialog();
            }
        }

        public void ChargerGrid()
        {
            try
            {
                // The context is resolved before the thread starts, so the worker reads fields
                // that are already set.
                ChargerContexte();
                System.Threading.Thread t = new System.Threading.Thread(AsyncChargerGrid);
                KankuruHelper.RegisterThread(t, _contentId);
                t.Start();
            }
            catch (Exception ex1)
            {
                ExceptionBox ex2 = new ExceptionBox(ex1, false);
                ex2.ShowDialog();
            }
        }

        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _isContextLoaded = true;
            }
        }

        private void InitGraph()
        {
            // Hourly gridlines on a bottom date axis and a default linear axis are added to
            // MyChartHistory once, at construction.
            var dateAxis = new OxyPlot.Wpf.DateTimeAxis { MajorGridlineStyle = OxyPlot.LineStyle.Solid, Position = OxyPlot.AxisPosition.Bottom, IntervalType = OxyPlot.DateTimeIntervalType.Hours, FontSize = 10 };
            MyChartHistory.Axes.Add(dateAxis);
            var ordinateAxis = new OxyPlot.Wpf.LinearAxis { FontSize = 10 };
            MyChartHistory.Axes.Add(ordinateAxis);
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }

        private void AsyncChargerGrid()
        {
            // The call is queued rather than awaited, so the worker goes straight on to the query
            // while the UI shows the busy indicator.
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = System.Windows.Visibility.Visible;
            }));

            DataTable _dt = null;
            try
            {
                _dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                // Controls belong to the UI thread, so the error dialog and the hiding of the busy
                // indicator go through the dispatcher; the return skips both the chart build and
                // the second query.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox exb = new ExceptionBox(ex, false);
                    exb.ShowDialog();
                    busyAnimation.Visibility = System.Windows.Visibility.Hidden;
                }));
                return;
            }


            // Databases above 1 percent get their own entry, and the rest are summed into one
            // Others entry. For example, rows of 45.5, 0.7 and 0.2 give a 45.5 entry and Others
            // 0.9; a value of exactly 1 goes to Others.
            List<LibelleDecimal> _listeRepartitionDb = new List<LibelleDecimal>();
            decimal others = 0;
            foreach (DataRow row in _dt.Rows)
            {
                decimal usageValue = Decimal.Parse(row["CPU Percent"].ToString());
                if (usageValue > 1)
                {
                    _listeRepartitionDb.Add(new LibelleDecimal
                    {
                        libelle = row["Database Name"].ToString(),
                        valeur = usageValue
                    });
                }
                else
                {
                    others = others + usageValue;
                }
            }
            // Others is added only when the small values sum above zero, so no empty Others entry
            // appears.
            if (others > 0)
            {
                _listeRepartitionDb.Add(new LibelleDecimal
                {
                    libelle = "Others",
                    valeur = others
                });
            }
            // A second connection to the same instance reads the CPU history and is disconnected
            // right after the query.
            K_Serveur _serveurConsolide = new K_Serveur(_contexteServer);
            K_Instance _instanceConsolide = new K_Instance(_contexteInstance, _serveurConsolide.Id);
            DataTable _dt2;
            try
            {
                Server _server = _instanceConsolide.GetServer();
                _dt2 = KServer.GetCPUFromRing(_server);
                _server.ConnectionContext.Disconnect();
            }
            catch (Exception ex1)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox exb = new ExceptionBox(ex1, false);
                    exb.ShowDialog();
                    busyAnimation.Visibility = System.Windows.Visibility.Hidden;
                }));
                return;
            }


            List<TempsEntier> _listeSystem = new List<TempsEntier>();
            List<TempsEntier> _listeSql = new List<TempsEntier>();
            // Each history row yields two points with the same timestamp, one for system CPU and
            // one for SQL Server CPU.
            foreach (DataRow row2 in _dt2.Rows)
            {
                // EventTime,	system_cpu,	sql_cpu
                _listeSystem.Add(new TempsEntier(DateTime.Parse(row2["EventTime"].ToString()), Int32.Parse(row2["system_cpu"].ToString())));
                _listeSql.Add(new TempsEntier(DateTime.Parse(row2["EventTime"].ToString()), Int32.Parse(row2["sql_cpu"].ToString())));
            }
            // All control updates happen in one dispatcher call after both queries, so the grid
            // and the charts are filled together.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (_dt != null)
                {
                    kdg.dt = _dt;
                    this.MyGraph.ItemsSource = _listeRepartitionDb;
                }
                if (_dt2 != null)
                {
                    // The line series receive (time, value) tuples built from the TempsEntier
                    // lists.
                    this.MyGraphSql.ItemsSource = (from r in _listeSql select new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList<Tuple<DateTime, int>>();
                    this.MyGraphSystem.ItemsSource = (from r in _listeSystem select new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList<Tuple<DateTime, int>>();
                }
                busyAnimation.Visibility = System.Windows.Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Opens an SMO connection for the context instance, reads CPU percent per database and
        /// disconnects; any exception passes up to AsyncChargerGrid, which reports it.
        /// </summary>
        private DataTable _chargerGrid()
        {
            try
            {
                K_Serveur _serveurConsolide = new K_Serveur(_contexteServer);
                K_Instance _instanceConsolide = new K_Instance(_contexteInstance, _serveurConsolide.Id);
                Server _server = _instanceConsolide.GetServer();
                DataTable _dt = KServer.GetCPUbyDatabase(_server);
                _server.ConnectionContext.Disconnect();
                return _dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
