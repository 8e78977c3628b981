/*
 * A WPF control that lets the user choose an SSRS catalogue database and then a report, and charts
 * that report's executions over a date range: durations on the top chart and counts on the bottom
 * one. Each load runs on a new thread registered with KankuruHelper, queries through K_Serveur,
 * K_Instance and K_SSRSDb, and sends every UI change back through Dispatcher.BeginInvoke. Fields
 * pass state between steps: the database selection sets _ssrsDatabase for the report list loader,
 * while ChargerGraph sets _rapportID and CalculPlageDate sets the range before the chart threads
 * read them. Marking the first loaded item as selected lets the selection handlers start the next
 * load.
 */
#region using
using KankuruLL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using KankuruChart;
#endregion

namespace NorriNix.controles
{
    public partial class SSRSUsage : UserControl
    {
        #region propriété
        /// <summary>
        /// Set once the server and instance names are known, so ChargerContexte never overwrites
        /// names given to the second constructor.
        /// </summary>
        private bool _isContextLoaded = false;
        /// <summary>
        /// Start and end of the queried range, written on the UI thread by CalculPlageDate just
        /// before the chart threads start and read them.
        /// </summary>
        private DateTime _dateDebut;
        private DateTime _dateFin;
        /// <summary>
        /// Catalogue database chosen in ComboDb, read by the report list and both chart loaders.
        /// </summary>
        private string _ssrsDatabase;
        /// <summary>
        /// itemID of the selected report, which filters both chart queries.
        /// </summary>
        private string _rapportID;
        private string _contexteServer = String.Empty;
        private string _contexteInstance = String.Empty;
        /// <summary>
        /// Key under which every background thread is registered with KankuruHelper; stays empty
        /// when the server/instance constructor is used.
        /// </summary>
        private string _contentId = String.Empty;
        #endregion

        #region ctor
        /// <summary>
        /// The context must be loaded before ChargerListeDB, because its thread reads
        /// _contexteServer and _contexteInstance.
        /// </summary>
        public SSRSUsage(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            ChargerContexte();
            FixerValeurDefaut();
            InitGraph();
            ChargerListeDB();
        }

        /// <summary>
        /// Uses the given server and instance instead of MyContext.
        /// </summary>
        public SSRSUsage(string pServer, string pInstance)
        {
            InitializeComponent();
            _contexteServer = pServer;
            _contexteInstance = pInstance;
            _isContextLoaded = true;
            FixerValeurDefaut();
            InitGraph();
            ChargerListeDB();
        }
        #endregion

        #region fonction
        /// <summary>
        /// Both charts get a bottom date axis with minute intervals and no major gridlines, plus a
        /// linear value axis, each chart with its own axis objects.
        /// </summary>
        private void InitGraph()
        {
            var axisX = new OxyPlot.Wpf.DateTimeAxis
            {
                MajorGridlineStyle = OxyPlot.LineStyle.None,
                Position = OxyPlot.AxisPosition.Bottom,
                IntervalType = OxyPlot.DateTimeIntervalType.Minutes,
                FontSize = 10,
            };
            chart1.Axes.Add(axisX);

            var axisY = new OxyPlot.Wpf.LinearAxis
            {
                FontSize = 10,
            };
            chart1.Axes.Add(axisY);

            var axisX2 = new OxyPlot.Wpf.DateTimeAxis
            {
                MajorGridlineStyle = OxyPlot.LineStyle.None,
                Position = OxyPlot.AxisPosition.Bottom,
                IntervalType = OxyPlot.DateTimeIntervalType.Minutes,
                FontSize = 10,
            };
            chart2.Axes.Add(axisX2);

            var axisY2 = new OxyPlot.Wpf.LinearAxis
            {
                FontSize = 10,
            };
            chart2.Axes.Add(axisY2);
        }

        private void ChargerContexte()
        {
            if (_isContextLoaded == false)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _isContextLoaded = true;
            }
        }

        /// <summary>
        /// The default range runs from one month ago to one hour ahead, and only the hour goes to
        /// the time pickers: at 23:30 on 15 March the minimum is 15 February with hour "23" and the
        /// maximum is 16 March with hour "0".
        /// </summary>
        private void FixerValeurDefaut()
        {
            var _dt = DateTime.Now.AddMonths(-1);
            datePickerMin.SelectedDate = _dt.Date;
            timePickerMin.SetTime(_dt.Hour.ToString());

            _dt = DateTime.Now.AddHours(1);
            datePickerMax.SelectedDate = _dt.Date;
            timePickerMax.SetTime(_dt.Hour.ToString());
        }

        /// <summary>
        /// Adds each picker's hour and minute to its date, so 15 February + 14 h + 0 min gives 15
        /// February 14:00. SelectedDate.Value throws on an empty picker, which ChargerGraph checks
        /// before calling this.
        /// </summary>
        private void CalculPlageDate()
        {
            _dateDebut = datePickerMin.SelectedDate.Value.AddHours(timePickerMin.getHeure()).AddMinutes(timePickerMin.getMinute());
            _dateFin = datePickerMax.SelectedDate.Value.AddHours(timePickerMax.getHeure()).AddMinutes(timePickerMax.getMinute());
        }

        #region chargement
        /// <summary>
        /// Starts the database list load on a new thread registered under _contentId.
        /// </summary>
        private void ChargerListeDB()
        {
            var _thread = new Thread(AsyncChargerListeDB);
            KankuruHelper.RegisterThread(_thread, _contentId);
            _thread.Start();
        }

        /// <summary>
        /// Runs off the UI thread, so every control change is queued through the Dispatcher. If the
        /// query fails, the error is shown and the combo is left unfilled.
        /// </summary>
        private void AsyncChargerListeDB()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimationTop.Visibility = Visibility.Visible;
            }));

            Exception _ex = null;
            var _k_Serveur = new K_Serveur(_contexteServer);
            var _k_Instance = new K_Instance(_contexteInstance, _k_Serveur.Id);
            List<string> listeSSRSDb = _k_Instance.GetSSRSDatabase(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var _exceptionBox = new ExceptionBox(_ex);
                    _exceptionBox.ShowDialog();
                }));
                return;
            }

            // The flag is captured by the queued lambda and only changed inside it, so only the
            // first database is marked selected.
            bool premier = true;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (var item in listeSSRSDb)
                {
                    var _nItem = new ComboBoxItem();
                    _nItem.Tag = item;
                    _nItem.Content = item;
                    if (premier)
                    {
                        _nItem.IsSelected = true;
                        premier = false;
                    }
                    ComboDb.Items.Add(_nItem);
                }
            }));

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimationTop.Visibility = Visibility.Hidden;
            }));
        }

        private void ChargerListeRapport()
        {
            var _thread = new Thread(AsyncChargerListeRapport);
            KankuruHelper.RegisterThread(_thread, _contentId);
            _thread.Start();
        }

        /// <summary>
        /// Reads _ssrsDatabase as set by ComboDb_SelectionChanged before this thread started.
        /// </summary>
        private void AsyncChargerListeRapport()
        {
            Exception _ex = null;

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimationGauche.Visibility = Visibility.Visible;
            }));
            var _k_Serveur = new K_Serveur(_contexteServer);
            var _k_SSRSDb = new K_SSRSDb(new K_Instance(_contexteInstance, _k_Serveur.Id), _ssrsDatabase);

            DataTable dt = _k_SSRSDb.GetListeRapport(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var _exceptionBox = new ExceptionBox(_ex);
                    _exceptionBox.ShowDialog();
                }));
                return;
            }
            bool premier = true;

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Clearing the list empties the selection, which ChargerGraph ignores. Selecting
                // the first new item then loads the charts for it.
                listBoxCatalog.Items.Clear();
                foreach (DataRow row in dt.Rows)
                {
                    var _nList = new ListBoxItem();
                    // The Tag carries the report's itemID, which ChargerGraph later copies into
                    // _rapportID.
                    _nList.Tag = row["itemID"].ToString();
                    var _monStack = new StackPanel();
                    _monStack.Orientation = Orientation.Horizontal;
                    var _monTextname = new TextBlock();
                    _monTextname.Text = row["Name"].ToString();
                    _monStack.Children.Add(_monTextname);
                    var _monPath = new TextBlock();
                    // Shows the path after the name in smaller grey text, so name "Sales" with
                    // path "/Finance/Sales" reads "Sales (/Finance/Sales)".
                    _monPath.Text = " (" + row["path"].ToString() + ")";
                    _monPath.FontSize = _monTextname.FontSize - 2;
                    _monPath.Foreground = Brushes.Gray;
                    _monStack.Children.Add(_monPath);

                    _nList.Content = _monStack;

                    if (premier)
                    {
                        _nList.IsSelected = true;
                        premier = false;
                    }
                    listBoxCatalog.Items.Add(_nList);
                }
                
            }));

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimationGauche.Visibility = Visibility.Hidden;
            }));
        }

        #endregion        

        #region chargement Graph        
        /// <summary>
        /// The range is computed here on the UI thread, because the worker thread reads the fields,
        /// not the pickers.
        /// </summary>
        private void ChargerGraphHaut()
        {
            CalculPlageDate();
            var _thread = new Thread(AsyncChargerGraphHaut);
            KankuruHelper.RegisterThread(_thread, _contentId);
            _thread.Start();
        }

        private void AsyncChargerGraphHaut()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimationHaut.Visibility = Visibility.Visible;
            }));

            Exception _ex = null;
            var _k_Serveur = new K_Serveur(_contexteServer);
            var _k_SSRSDb = new K_SSRSDb(new K_Instance(_contexteInstance, _k_Serveur.Id), _ssrsDatabase);

            // Asks for the report's execution durations between _dateDebut and _dateFin.
            DataTable dt = _k_SSRSDb.GetRapportExecutionDuration(out _ex, _dateDebut, _dateFin, _rapportID);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var _exceptionBox = new ExceptionBox(_ex);
                    _exceptionBox.ShowDialog();
                }));
                return;
            }
            var _listeDuration = new List<TempsEntier>();
            foreach (DataRow row in dt.Rows)
            {
                // TimeStart is parsed as text using the current culture, and duration must be an
                // integer. Otherwise the parse throws on this worker thread.
                _listeDuration.Add(new TempsEntier(DateTime.Parse(row["TimeStart"].ToString()), int.Parse(row["duration"].ToString())));
            }


            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Projects each point into an object with heure for the time and count for the
                // duration.
                MyGraph1.ItemsSource = _listeDuration.Select(r => new
                {
                    heure = r.datemaj,
                    count = r.valeur
                }).ToList();

            }));

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimationHaut.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Same as ChargerGraphHaut, but for the bottom chart of execution counts.
        /// </summary>
        private void ChargerGraphBas()
        {
            CalculPlageDate();
            var _thread = new Thread(AsyncChargerGraphBas);
            KankuruHelper.RegisterThread(_thread, _contentId);
            _thread.Start();
        }

        /// <summary>
        /// Unlike the duration loader, this one gets errors back as a message string. Any non-empty
        /// message is wrapped in an Exception and shown with the ExceptionBox flag set.
        /// </summary>
        private void AsyncChargerGraphBas()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimationBas.Visibility = Visibility.Visible;
            }));

            string _message = String.Empty;
            var _k_Serveur = new K_Serveur(_contexteServer);
            var _k_SSRSDb = new K_SSRSDb(new K_Instance(_contexteInstance, _k_Serveur.Id), _ssrsDatabase);

            DataTable dt = _k_SSRSDb.GetRapportExecutionCount(out _message, _dateDebut, _dateFin, _rapportID);
            if (_message != String.Empty)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var _exceptionBox = new ExceptionBox(new Exception(_message), true);
                    _exceptionBox.ShowDialog();
                }));
                return;
            }
            var _listeCount = new List<TempsEntier>();
            foreach (DataRow row in dt.Rows)
            {
                // Counts come from the nb column, one point per row.
                _listeCount.Add(new TempsEntier(DateTime.Parse(row["TimeStart"].ToString()), int.Parse(row["nb"].ToString())));
            }
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                MyGraph2.ItemsSource = _listeCount.Select(r => new
                {
                    heure = r.datemaj,
                    count = r.valeur
                }).ToList();

            }));


            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimationBas.Visibility = Visibility.Hidden;
            }));
        }
        #endregion
        #endregion

        #region EventHandler
        /// <summary>
        /// Reloads both charts for the current report and range.
        /// </summary>
        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGraph();
        }
        #endregion

        #region event xaml
        /// <summary>
        /// Takes the database name from the selected item's Tag and reloads the report list for it,
        /// which in turn leads to the chart load.
        /// </summary>
        private void ComboDb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var _select = ComboDb.SelectedItem as ComboBoxItem;
            _ssrsDatabase = _select.Tag.ToString();
            ChargerListeRapport();
        }

        private void listBoxCatalog_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChargerGraph();
        }

        /// <summary>
        /// Both charts share the same _rapportID and range but load on separate threads, so the
        /// bottom chart is started first yet either may finish first.
        /// </summary>
        private void ChargerGraph()
        {
            ListBoxItem _select = listBoxCatalog.SelectedItem as ListBoxItem;
            // Null while the catalogue is empty or being cleared; nothing is loaded then, nor while
            // a date picker is empty.
            if (_select != null && datePickerMin.SelectedDate.HasValue && datePickerMax.SelectedDate.HasValue)
            {
                _rapportID = _select.Tag.ToString();
                ChargerGraphBas();
                ChargerGraphHaut();
            }
        }        
        #endregion
    }
}
