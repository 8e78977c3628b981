/*
 * Shows statistics properties and the statistics settings of the current database. On its first
 * call ChargerGrid loads the server, instance and database from MyContext, then starts a
 * registered background thread running AsyncChargerGrid. That thread runs two queries, each on its
 * own server connection, and sends the results back to the UI: the properties table goes to kdg
 * and the first configuration row fills four text boxes. The two combo boxes set tri-state filters
 * that the next load passes to KDatabase.StatisticsProperties.
 */
using KankuruLL;
using KMO;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour Statistics.xaml
    /// </summary>
    public partial class Statistics : UserControl
    {
        /// <summary>
        /// The context is read on the first load rather than in the constructor, and it is not
        /// refreshed after that.
        /// </summary>
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        private string _contexteDatabase = string.Empty;
        private string _contentId = string.Empty;
        private bool _isContextLoaded = false;
        /// <summary>
        /// Filters set by the combo boxes; null stands for the "all" choice.
        /// </summary>
        private bool? _comboGeneration = null;
        private bool? _comboIndex = null;

        public Statistics(string pContentId)
        {
            InitializeComponent();
            this._contentId = pContentId;
        }

        public void ChargerGrid()
        {
            // Runs on the UI thread before the worker starts, so the context fields are already
            // filled when the worker reads them.
            ChargerContexte();
            System.Threading.Thread threadFrom = new System.Threading.Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(threadFrom, _contentId);
            threadFrom.Start();
        }

        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _contexteDatabase = MyContext.GetDatabase();
                _isContextLoaded = true;
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }

        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    busyAnimation.Visibility = System.Windows.Visibility.Visible;
                }));
            System.Data.DataTable dt = null;
            System.Data.DataTable dtConfig = null;
            // Both queries share one try block. If LoadConfig fails, dt from the first query is
            // still shown; if _chargerGrid fails, LoadConfig does not run and dtConfig stays null.
            try
            {
                dt = _chargerGrid();
                dtConfig = LoadConfig();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        ExceptionBox exbox = new ExceptionBox(ex, false);
                        exbox.ShowDialog();
                    }));
            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                        new Action(() =>
                                        {
                                            if (dt != null)
                                            {
                                                kdg.dt = dt;
                                            }
                                            // Only the first configuration row is used; an empty
                                            // table leaves the four text boxes as they were.
                                            if (dtConfig != null && dtConfig.Rows.Count > 0)
                                            {
                                                TxtIs_auto_create_stats_incremental_on.Text = dtConfig.Rows[0]["is_auto_create_stats_incremental_on"].ToString();
                                                TxtIs_auto_create_stats_on.Text = dtConfig.Rows[0]["is_auto_create_stats_on"].ToString();
                                                TxtIs_auto_update_stats_async_on.Text = dtConfig.Rows[0]["is_auto_update_stats_async_on"].ToString();
                                                TxtIs_auto_update_stats_on.Text = dtConfig.Rows[0]["is_auto_update_stats_on"].ToString();
                                            }
                                            busyAnimation.Visibility = Visibility.Hidden;
                                        }));
        }

        private System.Data.DataTable _chargerGrid()
        {
            try
            {
                var serv = new KankuruLL.K_Serveur(_contexteServer);
                var inst = new KankuruLL.K_Instance(_contexteInstance, serv.Id);
                // Opens a connection for this query alone and disconnects once the table is built.
                var server = inst.GetServer(-1, -1);
                System.Data.DataTable dt = KDatabase.StatisticsProperties(server.Databases[_contexteDatabase], _comboGeneration, _comboIndex);
                server.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception exc)
            {
                // Errors propagate to AsyncChargerGrid, which shows them in an ExceptionBox.
                throw exc;
            }

        }

        private System.Data.DataTable LoadConfig()
        {
            try
            {
                var serv = new KankuruLL.K_Serveur(_contexteServer);
                var inst = new KankuruLL.K_Instance(_contexteInstance, serv.Id);
                var server = inst.GetServer(-1, -1);
                // Same pattern as _chargerGrid, with its own connection for the settings query.
                System.Data.DataTable dt = KDatabase.StatisticsConfiguration(server.Databases[_contexteDatabase]);
                server.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception exc)
            {
                throw exc;
            }

        }


        /// <summary>
        /// Maps the selected item's Tag to the filter: "all" to null, and "true" or "false" to the
        /// matching value; any other tag leaves the filter unchanged. The new value is used only by
        /// the next load.
        /// </summary>
        private void ComboIndex_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch ((ComboIndex.SelectedItem as ComboBoxItem).Tag.ToString())
            {
                case "all":
                    _comboIndex = null;
                    break;
                case "true":
                    _comboIndex = true;
                    break;
                case "false":
                    _comboIndex = false;
                    break;
            }

        }

        /// <summary>
        /// Same Tag mapping as ComboIndex, applied to _comboGeneration.
        /// </summary>
        private void ComboGeneration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch ((ComboGeneration.SelectedItem as ComboBoxItem).Tag.ToString())
            {
                case "all":
                    _comboGeneration = null;
                    break;
                case "true":
                    _comboGeneration = true;
                    break;
                case "false":
                    _comboGeneration = false;
                    break;
            }
        }


    }
}
