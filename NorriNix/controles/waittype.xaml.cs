/*
 * Displays SQL Server wait statistics for the current server and instance, both in a grid and as a
 * chart of wait time per category. It also offers a checkable list of wait type names, and the
 * checked names are passed to the statistics query. The constructor fills and binds that list with
 * every entry checked. ChargerGrid, called directly or by the load button, turns the checked names
 * into a quoted list in sbIgnore, reads the server and instance once, then starts a registered
 * worker thread. That thread queries through SMO, sums wait time by category, and hands the table
 * and chart data back to the UI thread through the dispatcher, showing a busy animation meanwhile.
 */
using KankuruChart;
using KankuruLL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Threading;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock;
using Microsoft.Win32;
using Microsoft.SqlServer.Management.Smo;

namespace NorriNix.controles
{
    public partial class WaitType : UserControl
    {
        /// <summary>
        /// Server and instance names from MyContext; ChargerContexte fills them and the worker
        /// thread reads them in _chargerGrid.
        /// </summary>
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        /// <summary>
        /// Set by the first ChargerContexte call, so later loads keep the first server and instance
        /// even if MyContext changes afterwards.
        /// </summary>
        private bool _isContextLoaded = false;
        /// <summary>
        /// Identifier passed to KankuruHelper.RegisterThread with each worker thread this control
        /// starts.
        /// </summary>
        private string _contentId = string.Empty;
        /// <summary>
        /// Refilled on the worker thread at each load from
        /// KMO.Resources.WaitTypes.GetWaitsDictionary.
        /// </summary>
        private Dictionary<string, string> _listeDescription;
        /// <summary>
        /// Items bound to ComboBoxIgnoreWait; their IsChecked flags, toggled in the UI or by the
        /// check-all buttons, decide which names end up in sbIgnore.
        /// </summary>
        private List<WaitTypeIgnoreList> _listeIgnore = new List<WaitTypeIgnoreList>();
        /// <summary>
        /// Quoted list of checked wait types, rebuilt on the UI thread by GetListeWaitTypeIgnore
        /// before each worker starts and read by that worker in _chargerGrid.
        /// </summary>
        private StringBuilder sbIgnore;

        public WaitType(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            // Must follow InitializeComponent because it sets ComboBoxIgnoreWait.ItemsSource on
            // the combo box created from the XAML.
            ChargerListeIgnore();
        }

        /// <summary>
        /// Order matters: the ignore list and the context are captured here on the calling UI
        /// thread before the worker starts, because the worker reads sbIgnore and the context
        /// fields and does not read ComboBoxIgnoreWait itself.
        /// </summary>
        public void ChargerGrid()
        {
            this.GetListeWaitTypeIgnore();
            this.ChargerContexte();
            //thread
            Thread _chargerData = new Thread(AsyncChargerGrid);
            // Registered under this control's content id before Start.
            KankuruHelper.RegisterThread(_chargerData, _contentId);
            _chargerData.Start();
        }

        private void GetListeWaitTypeIgnore()
        {
            // Recuperation de la liste des wait types a ignorer
            sbIgnore = new StringBuilder();
            // Walks the combo box items; anything that is not a WaitTypeIgnoreList fails the
            // as-cast and is skipped by the null check.
            foreach (var e in ComboBoxIgnoreWait.Items)
            {
                WaitTypeIgnoreList _row = e as WaitTypeIgnoreList;
                if (_row != null && _row.IsChecked == true)
                {
                    // Each checked name is wrapped in single quotes and followed by a comma and a
                    // space.
                    sbIgnore.Append("'" + _row.WaitType + "', ");
                }
            }
            // The closing empty literal follows the last trailing comma and keeps the list
            // non-empty: checked BROKER_TO_FLUSH and WAITFOR give 'BROKER_TO_FLUSH', 'WAITFOR', ''
            // while nothing checked gives just ''.
            sbIgnore.Append("''");
        }

        /// <summary>
        /// Sets every bound entry's IsChecked to true; the query only sees the change at the next
        /// load, when GetListeWaitTypeIgnore reads the flags.
        /// </summary>
        private void BuCheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var _elt in ComboBoxIgnoreWait.Items)
            {
                WaitTypeIgnoreList _row = _elt as WaitTypeIgnoreList;
                if (_row != null)
                {
                    _row.IsChecked = true;
                }
            }
            // Refresh makes the combo box re-read its items so the displayed check boxes show the
            // flags just changed.
            ComboBoxIgnoreWait.Items.Refresh();
        }

        /// <summary>
        /// Mirror of BuCheckAll_Click that clears every flag; with nothing checked, the next query
        /// receives only ''.
        /// </summary>
        private void BuUnCheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var _elt in ComboBoxIgnoreWait.Items)
            {
                WaitTypeIgnoreList _row = _elt as WaitTypeIgnoreList;
                if (_row != null)
                {
                    _row.IsChecked = false;
                }
            }
            ComboBoxIgnoreWait.Items.Refresh();
        }

        /// <summary>
        /// Reads the server and instance from MyContext only on the first call, guarded by
        /// _isContextLoaded.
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
        /// Load button handler; it goes through ChargerGrid so the ignore list and the context are
        /// captured exactly as in a direct call.
        /// </summary>
        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }

        /// <summary>
        /// Runs on the worker thread, so every UI change is queued through the dispatcher; none of
        /// these queued callbacks is awaited, and the worker carries straight on.
        /// </summary>
        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            //charger la liste des descriptions
            _listeDescription = KMO.Resources.WaitTypes.GetWaitsDictionary();
            //charger le dataTable
            DataTable dt = null;
            try
            {
                // A failed query leaves dt null, which later skips the grid and chart update but
                // still hides the busy animation.
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    ExceptionBox _eb = new ExceptionBox(ex, false);
                    _eb.ShowDialog();
                }));
            }
            //monter les données dans le graphique
            List<LibelleDecimal> _listeRepartitionType = new List<LibelleDecimal>();
            if (dt != null)
            {
                foreach (DataRow _row in dt.Rows)
                {
                    // Wait Time is parsed from its text form using the current culture.
                    Decimal _val = Decimal.Parse(_row["Wait Time"].ToString());
                    _listeRepartitionType.Add(new LibelleDecimal { libelle = _row["Category"].ToString(), valeur = _val });
                }
            }
            // Sums wait time per Category and keeps only totals above 1: rows CPU 0.4, CPU 0.5 and
            // IO 3 give CPU 0.9, which is dropped, and IO 3, which is kept.
            _listeRepartitionType = _listeRepartitionType.GroupBy(g => g.libelle).Select(s => new LibelleDecimal { libelle = s.First().libelle, valeur = s.Sum(c => c.valeur) }).Where(w => w.valeur > 1).ToList();
            // affichage dans le Datagrid
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                // Grid and chart are replaced together only when a table came back; otherwise both
                // keep the data from the previous load.
                if (dt != null)
                {
                    kdg.dt = dt;
                    MyGraph.ItemsSource = _listeRepartitionType;
                }
                //master ready animation
                busyAnimation.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Opens an SMO Server for the captured instance, runs the statistics query with the ignore
        /// list, then disconnects before returning the table; exceptions propagate to
        /// AsyncChargerGrid, which shows them in an ExceptionBox.
        /// </summary>
        private DataTable _chargerGrid()
        {
            try
            {
                // The K_Instance is built from the instance name and the Id of the K_Serveur
                // resolved from the server name.
                K_Serveur _s = new K_Serveur(_contexteServer);
                KankuruLL.K_Instance _ins = new K_Instance(_contexteInstance, _s.Id);
                Server _srv = _ins.GetServer(-1, -1);

                DataTable dt = KMO.KServer.GetWaitStatistics(_srv, sbIgnore.ToString());
                _srv.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Fills the bound list with wait type names, each one initially checked, and binds it to
        /// ComboBoxIgnoreWait.
        /// </summary>
        private void ChargerListeIgnore()
        {
            // Ne pas recharger a chaque fois la liste des wait types
            if (_listeIgnore.Count > 0)
            {
                // Only the constructor calls this and the field starts empty, so in practice the
                // list is built once per control and the user's checks are never reset.
                return;
            }
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_EVENTHANDLER", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_RECEIVE_WAITFOR", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_TASK_STOP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_TO_FLUSH", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "BROKER_TRANSMITTER", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CHECKPOINT_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CHKPT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CHKPT CLR_AUTO_EVENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CLR_AUTO_EVENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CLR_MANUAL_EVENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "CLR_SEMAPHORE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DBMIRROR_DBM_EVENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DBMIRROR_EVENTS_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DBMIRROR_WORKER_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DBMIRRORING_CMD", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DIRTY_PAGE_POLL", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "DISPATCHER_QUEUE_SEMAPHORE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "EXECSYNC", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "EXECSYNC FSAGENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "FSAGENT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "FT_IFTS_SCHEDULER_IDLE_WAIT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "FT_IFTSHC_MUTEX", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_CLUSAPI_CALL", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_FILESTREAM_IOMGR_IOCOMPLETIO", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_FILESTREAM_IOMGR_IOCOMPLETION", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_LOGCAPTURE_WAIT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_NOTIFICATION_DEQUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_TIMER_TASK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "HADR_WORK_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "KSOURCE_WAKEUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "LAZYWRITER_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "LOGMGR_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "MEMORY_ALLOCATION_EXT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "ONDEMAND_TASK_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "PREEMPTIVE_XE_GETTARGETSTATE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "PWAIT_ALL_COMPONENTS_INITIALIZED", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "PWAIT_DIRECTLOGCONSUMER_GETNEXT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "QDS_PERSIST_TASK_MAIN_LOOP_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "QDS_ASYNC_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "QDS_CLEANUP_STALE_QUERIES_TASK_MAIN_LOOP_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "QDS_SHUTDOWN_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "REDO_THREAD_PENDING_WORK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "REQUEST_FOR_DEADLOCK_SEARCH", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "RESOURCE_QUEUE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SERVER_IDLE_CHECK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_BPOOL_FLUSH", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_DBSTARTUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_DCOMSTARTUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_MASTERDBREADY", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_MASTERMDREADY", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_MASTERUPGRADED", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_MSDBSTARTUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_SYSTEMTASK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_TASK", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SLEEP_TEMPDBSTARTUP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SNI_HTTP_ACCEPT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SP_SERVER_DIAGNOSTICS_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SQLTRACE_BUFFER_FLUSH", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SQLTRACE_INCREMENTAL_FLUSH_SLEEP", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "SQLTRACE_WAIT_ENTRIES", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_FOR_RESULTS", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAITFOR", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAITFOR_TASKSHUTDOW", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAITFOR_TASKSHUTDOWN", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_XTP_RECOVERY", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_XTP_HOST_WAIT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_XTP_OFFLINE_CKPT_NEW_LOG", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "WAIT_XTP_CKPT_CLOSE", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "XE_DISPATCHER_JOI", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "XE_DISPATCHER_WAIT", IsChecked = true });
            _listeIgnore.Add(new WaitTypeIgnoreList { WaitType = "XE_TIMER_EVENT", IsChecked = true });
            // Binding happens after every entry is added; the combo box works on these same entry
            // objects, so checks made in the UI change the entries in _listeIgnore directly.
            ComboBoxIgnoreWait.ItemsSource = _listeIgnore;
        }
    }
}
