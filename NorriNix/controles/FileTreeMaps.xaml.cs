/*
 * Shows the database files of one SQL Server instance as a weighted tree map, with one tile per
 * file. ChargerGrid reads the filter boxes on the UI thread and then starts a registered worker
 * thread. The worker connects through K_Serveur and K_Instance, fetches a DataTable from
 * KServer.GetFileTreeMaps and passes it back through the Dispatcher to ChargerTreeMaps, which
 * builds the tiles. Tile weight follows FileSize, and colour follows the free-space percentage:
 * red shades for DATA files and blue for the rest. Double-clicking a tile opens a DatabaseTreeMaps
 * document for that tile's database in the shared docking pane.
 */
using KankuruLL;
using KMO;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour FileTreeMaps.xaml
    /// </summary>
    public partial class FileTreeMaps : UserControl
    {
        #region private variables

        /// <summary>
        /// Guards ChargerContexte so that a server and instance already supplied, or already read
        /// from MyContext, are not overwritten.
        /// </summary>
        private bool _isContextLoaded = false;
        private string _contexteServer = String.Empty;
        private string _contexteInstance = String.Empty;
        private string _contentId = string.Empty;

        /// <summary>
        /// ChargerGrid copies these filter bounds and file-type switches from the UI before the
        /// worker starts, so the worker thread never reads WPF controls. The initial values admit
        /// every size and both types.
        /// </summary>
        private int _mini;
        private int _maxi = int.MaxValue;
        private bool _isData = true;
        private bool _isLog = true;

        #endregion

        #region public variables
        #endregion

        #region construteurs
        /// <summary>
        /// Takes server and instance from the application-wide MyContext. The three-argument
        /// overload takes them from the caller instead, which the double-click handler relies on
        /// when it opens a view for a specific instance.
        /// </summary>
        public FileTreeMaps(string pContentId)
        {
            ChargerContexte();

            _contentId = pContentId;
            InitializeComponent();
        }

        public FileTreeMaps(string pServer, string pInstance, string pContentId)
        {
            _contentId = pContentId;
            _contexteServer = pServer;
            _contexteInstance = pInstance;
            _isContextLoaded = true;

            InitializeComponent();
        }

        #endregion

        #region membres

        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _isContextLoaded = true;
            }
        }

        public void ChargerGrid()
        {
            // TryParse writes 0 on failure, so an empty or non-numeric maximum box gives a maximum
            // of 0 rather than keeping int.MaxValue.
            int.TryParse(TxtMini.Text, out _mini);
            int.TryParse(TxtMaxi.Text, out _maxi);
            bool.TryParse(CBData.IsChecked.Value.ToString(), out _isData);
            bool.TryParse(CBLog.IsChecked.Value.ToString(), out _isLog);

            // The thread is registered with KankuruHelper under _contentId, the identifier this
            // control was given for its docking document.
            System.Threading.Thread oThread = new System.Threading.Thread(this.AsyncChargerGrid);
            KankuruHelper.RegisterThread(oThread, _contentId);
            oThread.Start();
        }

        private void AsyncChargerGrid()
        {
            // BeginInvoke calls queued at the same priority run in order. The busy indicator
            // therefore appears before any error dialog, and the final callback below always runs
            // last, hiding the indicator even when the query failed.
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(delegate ()
            {
                this.busyAnimation.Visibility = Visibility.Visible;
            }));

            DataTable dt = null;
            try
            {
                dt = this._chargerGrid();
            }
            catch (System.Exception e)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox oEx = new ExceptionBox(e, false);
                    oEx.ShowDialog();
                }));
            }

            // dt stays null after an exception, so a failed load leaves the previous tiles in
            // place.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(delegate ()
            {
                if (dt != null)
                {
                    this.ChargerTreeMaps(dt);
                }
                busyAnimation.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Resolves the instance through its server's Id, runs the filtered query, and disconnects
        /// the SMO connection before returning the table.
        /// </summary>
        private DataTable _chargerGrid()
        {
            K_Serveur oServeur = new K_Serveur(_contexteServer);
            Server s = new K_Instance(_contexteInstance, oServeur.Id).GetServer();
            DataTable dt = KServer.GetFileTreeMaps(s, _mini, _maxi, _isData, _isLog);
            s.ConnectionContext.Disconnect();
            return dt;
        }

        /// <summary>
        /// Rebuilds every tile from scratch. Each row must supply FreeSpace, FileSize, FileType,
        /// FileName, DatabaseName, physical_name and LastGrowth, and FreeSpace and FileSize must
        /// parse as decimals.
        /// </summary>
        private void ChargerTreeMaps(DataTable dt)
        {
            MyTreeMap.Children.Clear();
            foreach (DataRow dr in dt.Rows)
            {
                StackPanel p = new StackPanel();
                // Fully transparent starting value, which every branch below replaces.
                string colorkey = "#00000000";

                decimal spaceAvailable = decimal.Parse(dr["FreeSpace"].ToString());
                decimal spaceTotal = decimal.Parse(dr["FileSize"].ToString());

                // Only the exact text DATA selects red shades; any other type gets blue. FreeSpace
                // is a percentage: 45 fails the >50 test and matches >40, giving #FFFF8787, while
                // exactly 80 falls into the >60 band. At 10 or below the colour is full red or
                // full blue.
                if (dr["FileType"].ToString() == "DATA")
                {
                    if (spaceAvailable > 80) { colorkey = "#FFFFEAEA"; }
                    else if (spaceAvailable > 60) { colorkey = "#FFFFC4C4"; }
                    else if (spaceAvailable > 50) { colorkey = "#FFFFA3A3"; }
                    else if (spaceAvailable > 40) { colorkey = "#FFFF8787"; }
                    else if (spaceAvailable > 30) { colorkey = "#FFFF7575"; }
                    else if (spaceAvailable > 20) { colorkey = "#FFFF5B5B"; }
                    else if (spaceAvailable > 10) { colorkey = "#FFFF4242"; }
                    else { colorkey = "#FFFF0000"; }
                }
                else
                {
                    if (spaceAvailable > 80) { colorkey = "#FFEAEAFF"; }
                    else if (spaceAvailable > 60) { colorkey = "#FFC4C4FF"; }
                    else if (spaceAvailable > 50) { colorkey = "#FFA3A3FF"; }
                    else if (spaceAvailable > 40) { colorkey = "#FF8787FF"; }
                    else if (spaceAvailable > 30) { colorkey = "#FF7575FF"; }
                    else if (spaceAvailable > 20) { colorkey = "#FF5B5BFF"; }
                    else if (spaceAvailable > 10) { colorkey = "#FF4242FF"; }
                    else { colorkey = "#FF0000FF"; }
                }
                BrushConverter bc = new BrushConverter();
                Brush b = (Brush)bc.ConvertFromString(colorkey);
                p.Background = b;
                p.Margin = new Thickness(1);

                TextBlock tbName = new TextBlock();
                tbName.Text = dr["FileName"].ToString();
                tbName.Margin = new Thickness(0);
                tbName.FontWeight = FontWeights.Bold;
                tbName.TextAlignment = TextAlignment.Center;

                TextBlock tbSize = new TextBlock();
                tbSize.Text = "Total space : " + Math.Round(spaceTotal, 1);
                tbSize.Margin = new Thickness(5, 1, 0, 0);
                tbSize.TextAlignment = TextAlignment.Left;

                TextBlock tbAvailable = new TextBlock();
                tbAvailable.Text = "Free space : " + Math.Round(spaceAvailable, 1) + "%";
                tbAvailable.Margin = new Thickness(5, 1, 0, 0);
                tbAvailable.TextAlignment = TextAlignment.Left;

                TextBlock tbDatabase = new TextBlock();
                tbDatabase.Text = "Database name : " + dr["DatabaseName"].ToString();
                tbDatabase.Margin = new Thickness(5, 1, 0, 0);
                tbDatabase.TextAlignment = TextAlignment.Left;

                TextBlock tbPath = new TextBlock();
                tbPath.Text = dr["physical_name"].ToString();
                tbPath.Margin = new Thickness(0, 7, 0, 0);
                tbPath.TextAlignment = TextAlignment.Left;

                TextBlock tbGrowth = new TextBlock();
                // LastGrowth converts to an empty string when it holds no value, as a DBNull does.
                // In that case this block stays empty and is not added to the tile, and the
                // matching tooltip line is skipped too.
                if (dr["LastGrowth"].ToString() != "")
                {
                    tbGrowth.Text = "Last auto-growth : " + dr["LastGrowth"].ToString() + " days";
                    tbGrowth.Margin = new Thickness(0);
                    tbGrowth.FontWeight = FontWeights.Bold;
                    tbGrowth.TextAlignment = TextAlignment.Center;
                }

                // ToolTip is typed as object, so += here concatenates onto its string value,
                // building multi-line text one detail at a time.
                p.ToolTip = dr["FileName"].ToString();
                p.ToolTip += Environment.NewLine + dr["physical_name"].ToString();
                p.ToolTip += Environment.NewLine + "Total space : " + Math.Round(spaceTotal, 1);
                p.ToolTip += Environment.NewLine + "Free space : " + Math.Round(spaceAvailable, 1) + "%";
                p.ToolTip += Environment.NewLine + "Database Name : " + dr["DatabaseName"].ToString();
                if (dr["LastGrowth"].ToString() != "")
                {
                    p.ToolTip += Environment.NewLine + "Last auto-growth : " + dr["LastGrowth"].ToString() + " days";
                }

                p.Children.Add(tbName);
                p.Children.Add(tbSize);
                p.Children.Add(tbAvailable);
                p.Children.Add(tbDatabase);
                p.Children.Add(tbPath);
                if (dr["LastGrowth"].ToString() != "")
                {
                    p.Children.Add(tbGrowth);
                }

                // The double-click handler reads this Tag to name and open the per-database view.
                p.Tag = dr["DatabaseName"].ToString();

                // FileSize, parsed again as a double, becomes the weight TreeMapsPanel uses when
                // sizing this tile.
                double Weight = double.Parse(dr["FileSize"].ToString());
                TreeMaps.Controls.TreeMapsPanel.SetWeight(p, Weight);
                MyTreeMap.Children.Add(p);
            }
        }

        #endregion

        private void BuLoader_Click(object sender, EventArgs e)
        {
            this.ChargerGrid();
        }

        private void MyTreeMap_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only double-clicks open a view; a single click returns immediately.
            if (e.ClickCount < 2)
            {
                return;
            }
            StackPanel p = null;
            // A click can land on the tile itself or on one of its text blocks, whose parent is
            // the tile.
            if (e.Source is StackPanel)
            {
                p = e.Source as StackPanel;
            }
            if (e.Source is TextBlock)
            {
                p = (e.Source as TextBlock).Parent as StackPanel;
            }

            if (p != null)
            {
                Xceed.Wpf.AvalonDock.Layout.LayoutDocumentPane dockingpane = MyContext.GetDocumentPane();

                // If MyContext provides no document pane, nothing opens.
                if (dockingpane != null)
                {
                    Xceed.Wpf.AvalonDock.Layout.LayoutDocument ldoc = new Xceed.Wpf.AvalonDock.Layout.LayoutDocument();
                    ldoc.Title = "Database TreeMaps - " + p.Tag.ToString();
                    ldoc.IconSource = MyContext.GetImageGroupe();
                    dockingpane.Children.Add(ldoc);
                    ldoc.IsActive = true;

                    // A fresh GUID gives the new document its own ContentId, and the same value is
                    // passed to the child control.
                    string uid = Guid.NewGuid().ToString();
                    ldoc.ContentId = uid;

                    // The child receives this control's server and instance explicitly, so it
                    // queries the same instance regardless of MyContext. Its load starts before it
                    // is placed in the document.
                    DatabaseTreeMaps oDB = new DatabaseTreeMaps(_contexteServer, _contexteInstance, p.Tag.ToString(), uid);
                    oDB.ChargerGrid();

                    ldoc.Content = oDB;
                }
            }
        }
    }
}
