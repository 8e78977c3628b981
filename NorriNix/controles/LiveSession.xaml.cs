/*
 * Shows the live sessions of a SQL Server instance in a grid and offers actions on a selected
 * session. A background thread fills the grid by calling KMO.KServer.GetLiveSession with the two
 * checkbox flags, then hands the table back to the UI dispatcher. Selecting a row caches its
 * session id, blocking session id and optional plan XML in fields and opens a popup. The popup
 * buttons use those cached values to kill the session, show the blocker's last statement, or open
 * the plan as a .sqlplan file. Server and instance come either from MyContext or from the
 * constructor arguments.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Data;
using KankuruLL;
using Microsoft.SqlServer.Management.Smo;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour LiveSession.xaml
    /// </summary>
    public partial class LiveSession : UserControl
    {
        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;
        string _contentId = string.Empty;

        /// <summary>
        /// Read by the worker thread when it queries; the checkbox handlers set them, so a change
        /// only takes effect on the next load.
        /// </summary>
        private bool _queryPlan;
        private bool _systemSession;

        /// <summary>
        /// Hold the values of the last row selected in the grid; the popup buttons act on these,
        /// not on the current grid contents.
        /// </summary>
        private string popupSpid;
        private string popupBlockingSession;
        private string popupPlan;

        public LiveSession(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            this._contexteServer = MyContext.GetServer();
            this._contexteInstance = MyContext.GetInstance();
            Kdg.RowSelect += new System.EventHandler(kdg_RowSelect);
        }

        public LiveSession(string pServer, string pInstance, string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            this._contexteServer = pServer;
            this._contexteInstance = pInstance;
            Kdg.RowSelect += new System.EventHandler(kdg_RowSelect);
        }        

        public void ChargerGrid()
        {
            System.Threading.Thread t = new System.Threading.Thread(this.AsyncChargerGrid);

            KankuruHelper.RegisterThread(t, _contentId);

            t.Start();
        }
        private void AsyncChargerGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                 (Action)(() =>
                 {
                     busyAnimation.Visibility = Visibility.Visible;
                 }));



            DataTable dt = null;

            try { dt = this._chargerGrid(); }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
               (Action)(() =>
               {
                   ExceptionBox a = new ExceptionBox(ex, false);
                   a.ShowDialog();
               }));
            }

            // Queued even after an error, so the busy indicator is hidden either way; a null dt
            // keeps the previous rows in the grid.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
               (Action)(() =>
               {
                   if (dt != null) { Kdg.dt = dt; }
                   busyAnimation.Visibility = Visibility.Hidden;
               }));
        }

        private DataTable _chargerGrid()
        {
            try
            {
                K_Serveur serv = new K_Serveur(this._contexteServer);
                K_Instance inst = new K_Instance(this._contexteInstance, serv.Id);

                Server server = inst.GetServer();

                DataTable dt = KMO.KServer.GetLiveSession(server, _systemSession, _queryPlan);
                
                server.ConnectionContext.Disconnect();

                return dt;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            // The popup is closed before reloading, since its buttons act on values cached from a
            // row of the old table.
            PopupMoreInfo.IsOpen = false;
            System.Threading.Thread t = new System.Threading.Thread(this.AsyncChargerGrid);

            KankuruHelper.RegisterThread(t, _contentId);

            t.Start();
        }

        private void CheckQueryPlan_Click(object sender, RoutedEventArgs e)
        {
            _queryPlan = CheckQueryPlan.IsChecked.Value;
        }

        private void CheckSystemSession_Click(object sender, RoutedEventArgs e)
        {
            _systemSession = CheckSystemSession.IsChecked.Value;
        }

        private void kdg_RowSelect(object sender, EventArgs e)
        {            
            KankuruDataGrid kdg = sender as KankuruDataGrid;

            if (kdg != null)
            {
                DataGrid dg = kdg.dg as DataGrid;

                if (dg != null)
                {
                    // Only a DataRowView selection opens the popup; any other kind of selected
                    // item leaves the popup and cached values as they were.
                    if (dg.SelectedItem is System.Data.DataRowView)
                    {
                        // Closed first so that setting IsOpen to true below takes effect even when
                        // the popup was already open.
                        PopupMoreInfo.IsOpen = false;

                        System.Data.DataRowView dr = (dg.SelectedItem as System.Data.DataRowView);

                        popupSpid = dr["Session Id"].ToString();
                        popupBlockingSession = dr["Blocking Session Id"].ToString();

                        // The __execPlan column may be absent from the table; in that case
                        // popupPlan is empty and BuPlan is disabled.
                        if (dr.DataView.Table.Columns["__execPlan"] != null) 
                        { popupPlan = dr["__execPlan"].ToString(); }
                        else { popupPlan = string.Empty;}

                        BuKill.Content = "Kill SPID " + popupSpid;
                        // A DBNull cell converts to an empty string, so a session with no blocker
                        // disables the blocker button.
                        BuBlocked.IsEnabled = !string.IsNullOrEmpty(popupBlockingSession);

                        BuPlan.IsEnabled = !string.IsNullOrEmpty(popupPlan);

                        PopupMoreInfo.IsOpen = true;
                    }
                }
            }
        }

        private void BuKill_Click(object sender, RoutedEventArgs e)
        {

            // Only a Yes answer runs the kill; the popup is closed afterwards in either case.
            if (MessageBox.Show("Are you sure to kill the process " + popupSpid + " ? ", "Alert !", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    K_Serveur serv = new K_Serveur(this._contexteServer);
                    K_Instance inst = new K_Instance(this._contexteInstance, serv.Id);

                    K_Sql Sql = new K_Sql();
                    Sql.OuvreConnection(inst);
                    // int.Parse turns the cached id into a number before it is placed in the kill
                    // statement; a non-numeric id throws FormatException, which the catch shows.
                    Sql.k_SqlLibre(@"kill " + int.Parse(popupSpid));
                    Sql.FermeConnection();

                    // Reloads the grid on a new background thread so the list reflects the state
                    // after the kill.
                    this.ChargerGrid();
                }
                catch (Exception exp)
                {
                    ExceptionBox a = new ExceptionBox(exp, false);
                    a.ShowDialog();
                }
            }

            PopupMoreInfo.IsOpen = false;
        }

        private void BuBlocked_Click(object sender, RoutedEventArgs e)
        {
            PopupMoreInfo.IsOpen = false;

            if (string.IsNullOrEmpty(popupBlockingSession)) { return; }

            try
            {
                K_Serveur serv = new K_Serveur(this._contexteServer);
                K_Instance inst = new K_Instance(this._contexteInstance, serv.Id);

                K_Sql Sql = new K_Sql();
                Sql.OuvreConnection(inst);

                // DBCC INPUTBUFFER returns the last statement sent by the given session, in its
                // EventInfo column; the id is parsed to an int as for kill.
                DataTable lstTable = Sql.k_SqlLibre(@"DBCC INPUTBUFFER(" + int.Parse(popupBlockingSession) + ")");
                Sql.FermeConnection();

                if (lstTable.Rows.Count > 0)
                {
                    // The statement text is wrapped in an Exception so it can be displayed through
                    // ExceptionBox.
                    System.Exception ex = new Exception(lstTable.Rows[0]["EventInfo"].ToString());

                    ExceptionBox a = new ExceptionBox(ex, true);
                    a.ShowDialog();                    
                }
            }
            catch (Exception exp)
            {
                ExceptionBox a = new ExceptionBox(exp, false);
                a.ShowDialog();
            }
        }

        private void BuPlan_Click(object sender, RoutedEventArgs e)
        {            
            PopupMoreInfo.IsOpen = false;
            try
            {
                System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
                // With a null resolver LoadXml resolves no external resources; loading here only
                // checks that the plan is well-formed XML, and malformed text throws before any
                // file is written.
                xdoc.XmlResolver = null;
                xdoc.LoadXml(popupPlan);

                // A new Guid for each click gives a distinct file name in the temp folder, with
                // the .sqlplan extension that selects the viewer.
                string fullfilename = System.IO.Path.GetTempPath() + Guid.NewGuid() + ".sqlplan";

                System.IO.StreamWriter sw = new System.IO.StreamWriter(fullfilename);
                sw.Write(popupPlan);
                sw.Close();

                // Starting a process on a file path opens it with the program associated with the
                // .sqlplan extension.
                System.Diagnostics.Process.Start(fullfilename);                
            }
            catch (Exception exp)
            {
                ExceptionBox a = new ExceptionBox(exp, false);
                a.ShowDialog();

                // After the error, the raw plan text is shown in a second box so it can still be
                // read.
                a = new ExceptionBox(new Exception(popupPlan), true);
                a.ShowDialog();
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the grid background closes the popup.
            PopupMoreInfo.IsOpen = false;
        }
    }
}
