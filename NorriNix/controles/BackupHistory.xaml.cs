/*
 * Shows SQL Server backup history in a WPF control. A server-wide grid fills on a background
 * thread. Selecting a database row then fills a per-database grid and a line chart of either
 * backup duration or backup size for one backup type. Server and instance come either from the
 * three-argument constructor or, once, from MyContext. Work runs on threads registered with
 * KankuruHelper under _contentId, and every control update is posted back through the Dispatcher
 * because the workers never touch controls directly.
 */
using KankuruChart;
using KankuruLL;
using NorriNix.Properties;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using De.TorstenMandelkow.MetroChart;
using KMO;
using OxyPlot;
using OxyPlot.Wpf;



namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour BackupHistory.xaml
    /// </summary>
    public partial class BackupHistory : UserControl
    {

        /// <summary>
        /// Set by the three-argument constructor so ChargerContexte keeps the server and instance
        /// given there instead of replacing them with the MyContext values.
        /// </summary>
        private bool _isContextLoaded = false;

        private string _contexteServer = string.Empty;

        private string _contexteInstance = string.Empty;

        /// <summary>
        /// Stays empty until a grid row is selected, and ChargerGridDatabase does nothing while it
        /// is empty, so radio clicks before a selection are ignored.
        /// </summary>
        private string _dbName = string.Empty;

        private string _contentId = string.Empty;

        /// <summary>
        /// Both fields start at their zero enum members, so before any radio click the chart shows
        /// durations of Full backups.
        /// </summary>
        private EnumTypeGraph _typeGraph;

        private EnumTypeSauvegarde _typeSauvegarde;


        private enum EnumTypeGraph
        {
            Time=0,
            Size
        }

        private enum EnumTypeSauvegarde
        {
            Full = 0,
            Diff,
            Log,
            Snapshot
        }

        /// <summary>
        /// Leaves the server and instance unresolved; ChargerContexte fills them from MyContext on
        /// the first ChargerGrid call.
        /// </summary>
        public BackupHistory(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            // InitGraph must follow InitializeComponent because it adds axes to MyChartHistory,
            // which InitializeComponent creates.
            InitGraph();
            this.kdg.RowSelect += kdg_RowSelect;
            
        }

        public BackupHistory(string pServeur,string pInstance, string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            InitGraph();
            
            _contexteServer = pServeur;
            _contexteInstance = pInstance;
            _isContextLoaded = true;


            this.kdg.RowSelect += kdg_RowSelect;
        }

       

        /// <summary>
        /// Resolves the context on the calling thread before the worker starts, because
        /// AsyncChargerGrid reads the server and instance fields through _chargerGrid.
        /// </summary>
        public void ChargerGrid()
        {
            this.ChargerContexte();
            Thread thread = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(thread, _contentId);
            thread.Start();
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

        /// <summary>
        /// Gives the chart a bottom date axis with day intervals and solid major gridlines, and a
        /// linear value axis for durations or sizes.
        /// </summary>
        void InitGraph()
        {
            DateTimeAxis axisX = new DateTimeAxis();
            axisX.MajorGridlineStyle = LineStyle.Solid;
            axisX.Position = AxisPosition.Bottom;
            axisX.IntervalType = DateTimeIntervalType.Days;
            axisX.FontSize = 10;
            MyChartHistory.Axes.Add(axisX);

            LinearAxis axisY = new LinearAxis();
            axisY.FontSize = 10;
            MyChartHistory.Axes.Add(axisY);
        }


        // Gestion boutons

        #region Gestion boutons

        private void BuLoader_Click(object sender, EventArgs e)
        {
            // A reload repeats the whole server-wide fetch; the database grid and the chart
            // refresh only on the next row selection or radio click.
            this.ChargerGrid();
        }

        #endregion

        #region chargement main Grid
        /// <summary>
        /// The three posted actions run in the order they are queued: show the busy indicator, show
        /// any error, then assign the table and hide the indicator.
        /// </summary>
        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            DataTable dt = null;
            try
            {
                dt = this._chargerGrid();
            }
            catch (Exception x)
            {
                // On failure dt stays null, so the grid keeps its previous rows while the busy
                // indicator is still hidden below.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox win = new ExceptionBox(x, false);
                    win.ShowDialog();
                }));
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (dt != null)
                {
                    kdg.dt = dt;
                }
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Chargement de la data table source de donées a afficher.
        /// </summary>
        private DataTable _chargerGrid()
        {
            // Builds the instance from the server's Id, gets the SMO Server, fetches the history
            // table, and disconnects before returning it.
            try
            {
                K_Serveur sv = new K_Serveur(_contexteServer);
                K_Instance ks = new K_Instance(_contexteInstance, sv.Id);
                Server svr = ks.GetServer(-1, -1);
                var dt = KServer.GetBackupHistory(svr);
                svr.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception x)
            {
                throw x;
            }
        }

        #endregion

     
        
        /// <summary>
        /// Only a DataRowView selection is handled; its DatabaseName value becomes _dbName and
        /// starts the database load.
        /// </summary>
        private void kdg_RowSelect(object sender, EventArgs e)
        {

            KankuruDataGrid owner = sender as KankuruDataGrid;
            if (owner != null)
            {
                System.Windows.Controls.DataGrid dg = owner.dg;

                if (dg != null)
                {
                    // The SelectedItem property contains the selected data
                    // item and can be cast to the CLR record type of the 
                    // collection from which the grid is bound.
                    if (dg.SelectedItem is DataRowView)
                    {
                        DataRowView drView = dg.SelectedItem as DataRowView;
                        _dbName = drView["DatabaseName"].ToString();
                        this.ChargerGridDatabase();
                    }
                }
            }
        }
        #region Gestion boutons



        /// <summary>
        /// The checked state picks the metric: checked gives Time, unchecked gives Size; the chart
        /// then reloads for the current database.
        /// </summary>
        private void radioTime_Click(object sender, RoutedEventArgs e)
        {
            if(radioTime.IsChecked.Value)
            {
                _typeGraph = EnumTypeGraph.Time;
            }
            else
            {
                _typeGraph = EnumTypeGraph.Size;
            }
            this.ChargerGridDatabase();
        }


        private void radioTypeSauvegarde_Click(object sender, RoutedEventArgs e)
        {
            // The four checks run in order and each checked radio overwrites the previous one, so
            // the last checked in the order Full, Diff, Log, Snapshot wins; if none is checked the
            // previous type stays.
            if (radioTypeFull.IsChecked.Value)
            {
                _typeSauvegarde = EnumTypeSauvegarde.Full;
            }

            if (radioTypeDiff.IsChecked.Value)
            {
                _typeSauvegarde = EnumTypeSauvegarde.Diff;
            }
            if (radioTypeLog.IsChecked.Value)
            {
                _typeSauvegarde = EnumTypeSauvegarde.Log;
            }
            if (radioTypeSnapshot.IsChecked.Value)
            {
                _typeSauvegarde = EnumTypeSauvegarde.Snapshot;
            }

            this.ChargerGridDatabase();

        }

      
       

        #endregion

        #region chargement grid Database


        private void ChargerGridDatabase()
        {
            if(_dbName == string.Empty)
            {
                return;
            }
            // Each call starts a new thread, so quick successive clicks can run several loads at
            // once, each posting its own results.
            Thread thread = new Thread(AsyncChargerGridDatabase);
            KankuruHelper.RegisterThread(thread, _contentId);
            thread.Start();
        }
        /// <summary>
        /// Chargement de la data table source de donées a afficher.
        /// </summary>
        private void AsyncChargerGridDatabase()
        {
            // Runs in two phases on the worker thread. The first fetches the table and hands it to
            // kdgDb; the second turns the matching rows into chart points. The chart indicator
            // shown here is hidden only in the second phase's finally.
            DataTable dt = null;
            try
            {
                this.busyAnimationDB.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    this.busyAnimationDB.Visibility = Visibility.Visible;
                    this.busyAnimationChart.Visibility = Visibility.Visible;
                }));

                dt = this._chargerGridDatabase();

                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                     kdgDb.dt = dt;
                }));
                

            }
            catch (Exception x)
            {
                busyAnimationDB.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox win = new ExceptionBox(x, false);
                    win.Show();
                }));
            }
            finally
            {
                // Hides only the grid indicator; the chart indicator stays visible until the chart
                // phase ends.
                this.busyAnimationDB.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    this.busyAnimationDB.Visibility = Visibility.Hidden;
                }));
            }

            try
            {

                List<TempsEntier> _listeTime = new List<TempsEntier>();

                // When the first phase failed dt is null, so the chart is left unchanged and only
                // its busy indicator is hidden.
                if (dt != null)
                {
                    // Maps the selected type to the text stored in the "Backup Type" column, with
                    // "Full" as the fallback.
                    string _type = "Full";
                    if (_typeSauvegarde == EnumTypeSauvegarde.Diff)
                    {
                        _type = "Differential";
                    }
                    if (_typeSauvegarde == EnumTypeSauvegarde.Log)
                    {
                        _type = "Transaction Log";
                    }
                    if (_typeSauvegarde == EnumTypeSauvegarde.Snapshot)
                    {
                        _type = "Snapshot";
                    }

                    // Each row whose type text matches adds one point: its parsed start date, plus
                    // either __TimeTakenInt or __bkSizeInt parsed as an int. With Diff and Time
                    // selected, a "Differential" row adds (its start date, its time-taken value)
                    // and a "Full" row is skipped.
                    foreach (DataRow row in dt.Rows)
                    {
                        if (row["Backup Type"].ToString() == _type)
                        {
                            if (_typeGraph == EnumTypeGraph.Time)
                            {
                                _listeTime.Add(new TempsEntier(DateTime.Parse(row["Backup Start Date"].ToString()),
                                        int.Parse(row["__TimeTakenInt"].ToString())));
                            }
                            else
                            {
                                _listeTime.Add(new TempsEntier(DateTime.Parse(row["Backup Start Date"].ToString()),
                                        int.Parse(row["__bkSizeInt"].ToString())));

                            }
                        }
                    }

                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // The items are projected to Tuple<DateTime, int> as the chart's data source;
                        // an empty list clears the line.
                        this.MyGraphLine.ItemsSource = _listeTime.Select(r => new Tuple<DateTime, int>(r.datemaj, r.valeur)).ToList();
                        // The title follows _typeGraph as read when this action runs on the UI
                        // thread, not as it was when the points were collected.
                        if (_typeGraph == EnumTypeGraph.Time)
                        {
                            this.MyGraphLine.Title = "Time Taken";
                        }
                        else
                        {
                            this.MyGraphLine.Title = "Size";
                        }
                    }));

                }
            }
            catch (Exception x)
            {
                // A failed parse of a date or number lands here, and the chart keeps its previous
                // points.
                busyAnimationDB.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox win = new ExceptionBox(x, false);
                    win.Show();
                }));
            }
            finally
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    this.busyAnimationChart.Visibility = Visibility.Hidden;
                }));
            }
        }

        /// <summary>
        /// Chargement de la data table source de donées a afficher.
        /// </summary>
        private DataTable _chargerGridDatabase()
        {
            // Reaches the server through the database's Parent so the connection behind the
            // database can be closed once KDatabase.GetBackupHistory returns with the limit of
            // 1000.
            Database db = new K_DataBase(_dbName, _contexteInstance, _contexteServer).maDb();
            Server svr = db.Parent;
            DataTable dt = KDatabase.GetBackupHistory(db,1000);
            svr.ConnectionContext.Disconnect();
            return dt;
        }
        #endregion

      
    }
}
