/*
 * Shows a database's objects as a treemap in a WPF control. Each row of a size report becomes a
 * colored StackPanel whose area is weighted by its reserved space. The server, instance and
 * database come either from the four-argument constructor or from MyContext, read once.
 * ChargerGrid copies the filter checkboxes and size bounds from the UI into fields, then starts a
 * registered background thread running AsyncChargerGrid. That thread calls _chargerGrid for the
 * DataTable and sends every UI change back through the Dispatcher, ending in ChargerTreeMaps,
 * which rebuilds the panel.
 */
using KankuruLL;
using KMO;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TreeMaps.Controls;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour DatabaseTreeMaps.xaml
    /// </summary>
    public partial class DatabaseTreeMaps : UserControl
    {
        /// <summary>
        /// Connection context used by _chargerGrid; set by the four-argument constructor or by
        /// ChargerContexte.
        /// </summary>
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        private string _contexteDatabase = string.Empty;
        private string _contentId = string.Empty;
        /// <summary>
        /// Set once a context is in place, so ChargerContexte does not read MyContext a second
        /// time.
        /// </summary>
        private bool _isContextLoaded = false;
        /// <summary>
        /// Object-kind filters copied from CBTable and CBView at each load, so the worker thread
        /// never reads the checkboxes.
        /// </summary>
        private bool _isTable = true;
        private bool _isView = true;
        /// <summary>
        /// Size bounds passed to GetTableTreeMaps; each ChargerGrid call overwrites them from
        /// TxtMini and TxtMaxi, so these initial values last only until the first load.
        /// </summary>
        private int _mini = 0;
        private int _maxi = int.MaxValue;

        /// <summary>
        /// Takes the context from MyContext at construction; _contentId is the key the worker
        /// thread is registered under.
        /// </summary>
        public DatabaseTreeMaps(string pContentId)
        {
            _contentId = pContentId;
            ChargerContexte();
            InitializeComponent();
        }

        /// <summary>
        /// Uses the given context and marks it loaded, so MyContext is never read for this
        /// instance.
        /// </summary>
        public DatabaseTreeMaps(string pServer, string pInstance, string pDatabase, string pContentId)
        {
            _contentId = pContentId;
            _contexteServer = pServer;
            _contexteInstance = pInstance;
            _contexteDatabase = pDatabase;
            _isContextLoaded = true;
            InitializeComponent();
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

        /// <summary>
        /// Runs on the UI thread and reads the controls here, because WPF controls may only be
        /// touched from the thread that owns them; the worker then uses only the fields.
        /// </summary>
        public void ChargerGrid()
        {
            _isTable = CBTable.IsChecked.Value;
            _isView = CBView.IsChecked.Value;
            // int.TryParse writes 0 when parsing fails, so an empty or non-numeric box gives a
            // bound of 0; a blank TxtMaxi makes _maxi 0, not int.MaxValue.
            int.TryParse(TxtMini.Text, out _mini);
            int.TryParse(TxtMaxi.Text, out _maxi);
            System.Threading.Thread threadFrom = new System.Threading.Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(threadFrom, _contentId);
            threadFrom.Start();
        }

        private void AsyncChargerGrid()
        {
            // This runs off the UI thread, so the busy indicator is shown by queuing work on its
            // Dispatcher.
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                        new Action(() =>
                                        {
                                            busyAnimation.Visibility = System.Windows.Visibility.Visible;
                                        }));
            System.Data.DataTable dt = null;
            // On failure dt stays null and the error is queued as a dialog; the final callback
            // still runs and only hides the indicator.
            try
            {
                dt = _chargerGrid();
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
            // Queued after the earlier callbacks at the same priority, so it runs after the
            // indicator is shown and after any error dialog is queued.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                        new Action(() =>
                                        {
                                            if (dt != null)
                                            {
                                                ChargerTreeMaps(dt);
                                            }
                                            busyAnimation.Visibility = Visibility.Hidden;
                                        }));
        }

        /// <summary>
        /// Builds the K_DataBase from the context strings and asks it for the size report, filtered
        /// by the bounds and the two flags captured in ChargerGrid.
        /// </summary>
        private DataTable _chargerGrid()
        {
            var serv = new KankuruLL.K_Serveur(_contexteServer);
            var inst = new KankuruLL.K_Instance(_contexteInstance, serv.Id);

            KankuruLL.K_DataBase db = new K_DataBase(_contexteDatabase, _contexteInstance, _contexteServer);
            return db.GetTableTreeMaps(_mini, _maxi, _isTable, _isView);
        }

        private void ChargerTreeMaps(DataTable dt)
        {
            // Each load replaces the previous blocks instead of adding to them.
            MyTreeMap.Children.Clear();
            foreach (DataRow row in dt.Rows)
            {
                //creation d'un Stackpanel
                StackPanel sp = new StackPanel();
                // Placeholder only: both branches below assign a color on every path.
                string couleur = "#00000000";
                string tablename = row["schemaname"].ToString() + "." + row["tablename"].ToString();
                // Columns are read by name and parsed from their string form; a missing column or
                // a value that cannot be parsed throws inside this UI callback.
                Int64 rows = Int64.Parse(row["row_count"].ToString());
                decimal reserved = decimal.Parse(row["reserved"].ToString());
                decimal data = decimal.Parse(row["data"].ToString());
                decimal indexsize = decimal.Parse(row["index_size"].ToString());
                decimal nbunused = decimal.Parse(row["unused"].ToString());
                decimal pourcent = decimal.Parse(row["IndexPercent"].ToString());
                string type = row["type"].ToString().Trim();
                string typeDesc = row["type_desc"].ToString().Trim();
                // Rows whose type is "U" use one eight-entry color table and all other rows a
                // second; within each table, a higher IndexPercent picks an earlier entry. Bounds
                // are exclusive: 45 fails the > 80, > 60 and > 50 tests and takes the > 40 entry,
                // exactly 80 falls to the > 60 entry, and 10 or less takes the last entry.
                if (type == "U")
                {
                    if (pourcent > 80)
                    {
                        couleur = "#FFFF0000";
                    }
                    else if (pourcent > 60)
                    {
                        couleur = "#FFFF4242";
                    }
                    else if (pourcent > 50)
                    {
                        couleur = "#FFFF5B5B";
                    }
                    else if (pourcent > 40)
                    {
                        couleur = "#FFFF7575";
                    }
                    else if (pourcent > 30)
                    {
                        couleur = "#FFFF8787";
                    }
                    else if (pourcent > 20)
                    {
                        couleur = "#FFFFA3A3";
                    }
                    else if (pourcent > 10)
                    {
                        couleur = "#FFFFC4C4";
                    }
                    else
                    {
                        couleur = "#FFFFEAEA";
                    }
                }
                else
                {
                    if (pourcent > 80)
                    {
                        couleur = "#FF0000FF";
                    }
                    else if (pourcent > 60)
                    {
                        couleur = "#FF4242FF";
                    }
                    else if (pourcent > 50)
                    {
                        couleur = "#FF5B5BFF";
                    }
                    else if (pourcent > 40)
                    {
                        couleur = "#FF7575FF";
                    }
                    else if (pourcent > 30)
                    {
                        couleur = "#FF8787FF";
                    }
                    else if (pourcent > 20)
                    {
                        couleur = "#FFA3A3FF";
                    }
                    else if (pourcent > 10)
                    {
                        couleur = "#FFC4C4FF";
                    }
                    else
                    {
                        couleur = "#FFEAEAFF";
                    }
                }

                // InvariantCulture's NumberFormat is read-only, so it is cloned before its group
                // separator is changed; with "N0", 1234567 prints as "1 234 567".
                System.Globalization.NumberFormatInfo providerNumber = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture.NumberFormat.Clone();
                providerNumber.NumberGroupSeparator = " ";
                
                BrushConverter bc = new BrushConverter();
                Brush brush1 = (Brush)bc.ConvertFromString(couleur);
                //définition des options du Stackpanel
                sp.Background = brush1;
                sp.Margin = new Thickness(1);
                //contenu du StackPanel
                TextBlock tb1 = new TextBlock();
                tb1.Text = tablename + " (" + typeDesc + ")";
                tb1.Margin = new Thickness(0);
                tb1.FontWeight = FontWeights.Bold;
                tb1.TextAlignment = TextAlignment.Center;

                TextBlock tbReserved = new TextBlock();
                tbReserved.Text = "Space reserved : " + reserved.ToString("N0", providerNumber);
                tbReserved.Margin = new Thickness(5, 1, 0, 0);
                tbReserved.FontWeight = FontWeights.Bold;
                tbReserved.TextAlignment = TextAlignment.Left;

                TextBlock tbRow = new TextBlock();
                tbRow.Text = "Row count : " + rows.ToString("N0", providerNumber);
                tbRow.Margin = new Thickness(5, 1, 0, 0);
                tbRow.FontWeight = FontWeights.Bold;
                tbRow.TextAlignment = TextAlignment.Left;

                TextBlock tb2 = new TextBlock();
                tb2.Text = "Data : " + data.ToString("N0", providerNumber);
                tb2.Margin = new Thickness(5, 1, 0, 0);
                tb2.TextAlignment = TextAlignment.Left;

                TextBlock tb3 = new TextBlock();
                tb3.Text = "Index : " + indexsize.ToString("N0", providerNumber);
                tb3.Margin = new Thickness(5, 1, 0, 0);
                tb3.TextAlignment = TextAlignment.Left;

                TextBlock tb4 = new TextBlock();
                tb4.Text = "Unused : " + nbunused.ToString("N0", providerNumber);
                tb4.Margin = new Thickness(5, 1, 0, 0);
                tb4.TextAlignment = TextAlignment.Left;

                // The tooltip repeats the block's six text lines, joined by newlines.
                sp.ToolTip = tablename + " (" + typeDesc + ")";
                sp.ToolTip += System.Environment.NewLine + "Space reserved : " + reserved.ToString("N0", providerNumber);
                sp.ToolTip += System.Environment.NewLine + "Row count : " + rows.ToString("N0", providerNumber);
                sp.ToolTip += System.Environment.NewLine + "Data : " + data.ToString("N0", providerNumber);
                sp.ToolTip += System.Environment.NewLine + "Index : " + indexsize.ToString("N0", providerNumber);
                sp.ToolTip += System.Environment.NewLine + "Unused : " + nbunused.ToString("N0", providerNumber);

                sp.Children.Add(tb1);
                sp.Children.Add(tbReserved);
                sp.Children.Add(tbRow);
                sp.Children.Add(tb2);
                sp.Children.Add(tb3);
                sp.Children.Add(tb4);
                //définition de la surface de l'item
                double weight = Double.Parse(reserved.ToString());
                TreeMapsPanel.SetWeight(sp, weight);

                MyTreeMap.Children.Add(sp);
            }
        }

        /// <summary>
        /// Each click starts a new load that uses the filter values current at that moment.
        /// </summary>
        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }
    }
}
