/*
 * Shows an identity card for a SQL Server instance: its edition, version, OS, memory, collation,
 * network settings, configuration properties, drive free space, service status and active trace
 * flags. ChargerGrid starts a background thread that connects through SMO and does all the slow
 * reads into local variables. The results are then queued onto the UI thread with
 * Dispatcher.BeginInvoke, because WPF controls may only be touched by the thread that owns them. A
 * modal popup lets the user edit the stored default configuration values, save them through
 * K_Configuration and reload the card.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KankuruLL;
using System.Threading;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for IdCard.xaml
    /// </summary>
    public partial class IdCard : UserControl
    {

        #region Variables
        /// <summary>
        /// Key under which each worker thread is registered with KankuruHelper.RegisterThread.
        /// </summary>
        private string _contentId = String.Empty;
        private string _contexteServer;
        private string _contexteInstance;

        /// <summary>
        /// Default values handed to every ConfigPropriete built during a load. Refresh reloads them
        /// before each reload so that saved edits take effect.
        /// </summary>
        private Dictionary<string, string> _listeDefault = K_Configuration.InstanceConfigDefaultValue();
        #endregion

        /// <summary>
        /// Takes the server and instance from MyContext once, at construction, so later context
        /// changes do not affect this card.
        /// </summary>
        public IdCard(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
        }

        public IdCard(string pServer, string pInstance, string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            _contexteServer = pServer;
            _contexteInstance = pInstance;
        }

        /// <summary>
        /// Must be called on the UI thread, because it sets busyAnimation directly. It returns at
        /// once; the fields are filled later by the worker through the Dispatcher.
        /// </summary>
        public void ChargerGrid()
        {
            busyAnimation.Visibility = Visibility.Visible;
            Thread workerThread = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(workerThread, _contentId);
            workerThread.Start();
        }

        /// <summary>
        /// Runs on the worker thread. Every control access below is wrapped in
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private void AsyncChargerGrid()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
                {
                    this.busyAnimation.Visibility = Visibility.Visible;
                }));
            K_Serveur maServeur = new K_Serveur(_contexteServer);
            // The instance is looked up by name within the server's Id.
            K_Instance maInstance = new K_Instance(this._contexteInstance, maServeur.Id);
            Microsoft.SqlServer.Management.Smo.Server s = null;
            try
            {
                // If the connection fails, the error is shown in an ExceptionBox, the busy
                // indicator is hidden and nothing on the card changes.
                s = maInstance.GetServer(-1, -1);
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
                {
                    ExceptionBox exc = new ExceptionBox(ex);
                    exc.ShowDialog();
                    this.busyAnimation.Visibility = Visibility.Hidden;
                }));
                
                return;
            }
            // A null server ends the load quietly and leaves the previously displayed values in
            // place.
            if (s == null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
                {
                    this.busyAnimation.Visibility = Visibility.Hidden;
                }));
                return;
            }

            List<ConfigPropriete> maListe = new List<ConfigPropriete>();
            maListe.Clear();
            // Errors while reading configuration properties are swallowed, so the grid shows
            // whatever properties were added before the failure.
            try
            {
                foreach (Microsoft.SqlServer.Management.Smo.ConfigProperty fi in s.Configuration.Properties)
                {
                    maListe.Add(new ConfigPropriete(fi.DisplayName,
                        fi.ConfigValue.ToString(), fi.Description, fi.RunValue.ToString(),
                        fi.IsAdvanced.ToString(), this._listeDefault));

                }
            }
            catch (Exception)
            {
            }

            // Sorted by DisplayName with string.CompareTo, which is culture-sensitive.
            maListe.Sort(ComparePropriete);

            // Filled on the worker and captured by the UI delegate below, so that delegate only
            // assigns text and does no server round trips.
            string edition = String.Empty;
            string engineEdition = String.Empty;
            string serverName = String.Empty;
            string product = String.Empty;
            string productLevel = String.Empty;
            string versionString = String.Empty;
            string versionName = String.Empty;
            string osVersion = String.Empty;
            string platform = String.Empty;
            string physicalMemory = String.Empty;
            string physicalMemoryUsage = String.Empty;
            string processors = String.Empty;
            string collation = String.Empty;
            string languageServer = String.Empty;
            string isCaseSensitive = String.Empty;
            string isClustered = String.Empty;
            string tcpEnabled = String.Empty;
            string namedPipesEnabled = String.Empty;
            string virtualMachineType = String.Empty;
            DataTable dt = new DataTable();
            DataTable dtServiceInfo = new DataTable();
            DateTime dateDemarrage = DateTime.MinValue;
            string activeTraceFlags = String.Empty;
            try
            {

                edition = s.Edition;
                engineEdition = s.EngineEdition.ToString();
                serverName = s.Name + " (" + s.NetName + ")";
                product = s.Product;
                productLevel = s.ProductLevel;
                versionString = s.VersionString;
                versionName = KMO.KServer.VersionName(s);
                osVersion = s.OSVersion;
                platform = s.Platform;
                physicalMemory = s.PhysicalMemory.ToString();
                try
                {
                    // The KB figure is divided by 1024 to show MB; for example, 2097152 KB gives
                    // 2048. If this one property fails, its error message is displayed in the
                    // field and the rest of the load continues.
                    physicalMemoryUsage = (s.PhysicalMemoryUsageInKB / 1024).ToString();
                }
                catch (Exception tx)
                {
                    physicalMemoryUsage = tx.Message;
                }
                processors = s.Processors.ToString();
                collation = s.Collation;
                languageServer = s.Language;
                isCaseSensitive = s.IsCaseSensitive.ToString();
                isClustered = s.IsClustered.ToString();
                tcpEnabled = s.TcpEnabled.ToString();
                namedPipesEnabled = s.NamedPipesEnabled.ToString();
                virtualMachineType = KMO.KServer.MachineType(s);
                dt = KMO.KServer.GetFreeDiskSpace(s);
                dateDemarrage = KMO.KServer.LastRestart(s);
                dtServiceInfo = KMO.KServer.ServiceStatus(s);
                foreach (DataRow dr in KMO.KServer.GetActiveTraceFlags(s).Rows)
                {
                    // Flags are joined with a trailing space; for example, rows 1117 and 1118 give
                    // "1117 1118 ".
                    activeTraceFlags = activeTraceFlags + dr["TraceFlag"].ToString() + " ";
                } 

                // The server is only reached here after every read succeeds, and the later steps
                // use only the local copies.
                s.ConnectionContext.Disconnect();
            }
            catch (Exception ex)
            {
                // Any failure in the block above aborts the whole display, so no text field is
                // updated for this load.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
                {
                    ExceptionBox exc = new ExceptionBox(ex);
                    exc.ShowDialog();
                    this.busyAnimation.Visibility = Visibility.Hidden;
                }
              ));
                return;
            }

            // Queued before the disk table is built. Both delegates use Normal priority, so they
            // run in order and busyAnimation is hidden only after this one.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
            {
                this.TxtEdition.Text = edition;
                this.TxtEngineEdition.Text = engineEdition;
                this.TxtInstanceName.Text = serverName;
                this.TxtProduct.Text = product;
                this.TxtProductLevel.Text = productLevel;
                this.TxtVersion.Text = versionString;
                this.TxtVersion2.Text = versionName;
                this.TxtOSVersion.Text = osVersion;
                this.TxtPlatform.Text = platform;
                this.TxtPhysicalMemory.Text = physicalMemory;
                this.TxtMemoryUsage.Text = physicalMemoryUsage;
                this.TxtProcessorCount.Text = processors;
                this.TxtCollation.Text = collation;
                this.TxtLanguage.Text = languageServer;
                this.TxtCaseSensitive.Text = isCaseSensitive;
                this.TxtClustered.Text = isClustered;
                this.TxtTCP.Text = tcpEnabled;
                this.TxtNamedPipe.Text = namedPipesEnabled;
                dataGridConfig.ItemsSource = maListe;
                this.TxtVirtualMachineType.Text = virtualMachineType;
                this.TxtLastRestart.Text = dateDemarrage.ToString();
                // An empty string means no trace flag rows came back.
                this.TxtTraceFlag.Text = (String.IsNullOrEmpty(activeTraceFlags)) ? "No active Trace Flags" : activeTraceFlags;
                // Rows whose servicename contains "Agent" go to the agent field. All others except
                // Full-text go to the SQL service field. If several rows match the same field, the
                // last one wins.
                foreach (DataRow dr in dtServiceInfo.Rows)
                {
                    if (dr["servicename"].ToString().Contains("Agent"))
                    {
                        this.TxtAgentService.Text = dr["serviceInfo"].ToString();
                        continue;
                    }
                    if (!dr["servicename"].ToString().Contains("Full-text"))
                    {
                        this.TxtSqlService.Text = dr["serviceInfo"].ToString();
                    }
                }
            }
            ));

            DataTable dtNew = new DataTable();
            dtNew.Columns.Add("drive", System.Type.GetType("System.String"));
            dtNew.Columns.Add("free", System.Type.GetType("System.String"));
            // The first row's TotalSize alone decides the format for every row. Percentages are
            // computed only when that first size is not the string "0".
            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["TotalSize"].ToString() != "0")
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        DataRow dr = dtNew.NewRow();
                        dr["drive"] = dt.Rows[i]["drive"].ToString();
                        // Shows the percentage of free space followed by the raw figure; for
                        // example, FreeSpace 50 and TotalSize 200 give "25% (50)". Double.Parse
                        // uses the current culture.
                        dr["free"] = (Math.Round((Double.Parse(dt.Rows[i]["FreeSpace"].ToString()) / Double.Parse(dt.Rows[i]["TotalSize"].ToString()) * 100), 2)).ToString() + "% (" + dt.Rows[i]["FreeSpace"].ToString() + ")";
                        dtNew.Rows.Add(dr); ;
                    }
                }
                else
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        DataRow dr = dtNew.NewRow();
                        dr["drive"] = dt.Rows[i]["drive"].ToString();
                        // With no usable total size, only the raw free space is shown.
                        dr["free"] = dt.Rows[i]["FreeSpace"].ToString();
                        dtNew.Rows.Add(dr);
                    }
                }

            }

            // This second queued update fills the disk grid and ends the busy state for a
            // successful load.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
            {
                dataGridDisk.ItemsSource = dtNew.DefaultView;

                this.busyAnimation.Visibility = Visibility.Hidden;
            }));
        }
        private void BuLoader_Click(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Reloads the defaults before loading, so edits saved from the popup colour the next
        /// configuration list.
        /// </summary>
        private void Refresh()
        {
            _listeDefault = K_Configuration.InstanceConfigDefaultValue();
            ChargerGrid();
        }

        private static int ComparePropriete(ConfigPropriete c1, ConfigPropriete c2)
        {
            // Used by List.Sort to order properties by DisplayName; it returns CompareTo's sign.
            return c1.DisplayName.CompareTo(c2.DisplayName);
        }

        private void BuConfig_Click(object sender, RoutedEventArgs e)
        {
            // Loads a fresh table of defaults each time the popup opens, so unsaved edits from an
            // earlier opening are discarded.
            DataTable dtD = K_Configuration.InstanceConfigDefaultValueDt();
            DatagridConfigDefault.ItemsSource = dtD.DefaultView;
            modalPopupConfig.ShowModalContent();
        }

        private void BuCancelConfig_Click(object sender, RoutedEventArgs e)
        {
            modalPopupConfig.HideModalContent();
        }

        private void BuOkConfig_Click(object sender, RoutedEventArgs e)
        {
            // Only rows whose RowState is not Unchanged are saved. Column 0 holds the property
            // name and column 2 the value.
            foreach (DataRow dr in (DatagridConfigDefault.ItemsSource as DataView).Table.Rows)
            {
                if (dr.RowState != DataRowState.Unchanged)
                {
                    string miName = dr[0].ToString();
                    string value = dr[2].ToString();
                    long miValue = 0;
                    // A non-numeric value shows an error for that row only; the loop goes on to
                    // save the remaining edited rows.
                    if (long.TryParse(value, out miValue))
                    {
                        K_Configuration.SauvegarderInstanceConfigDefaultValue(miName, miValue);
                    }
                    else
                    {
                        ExceptionBox exc = new ExceptionBox(new Exception(miName + " : Strategic Value must be numeric !"), true);
                        exc.ShowDialog();
                    }
                }
            }
            // The popup closes and the card reloads even if some rows were rejected.
            modalPopupConfig.HideModalContent(); Refresh();
        }
    }
}
