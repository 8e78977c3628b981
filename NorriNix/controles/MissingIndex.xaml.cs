/*
 * Lists missing-index suggestions for one database and lets the user view the script of a selected
 * suggestion. ChargerGrid captures the server, instance and database from MyContext once. A
 * registered background thread then opens the SMO server, asks KDatabase for that database's
 * missing indexes, and hands the DataTable to the grid on the UI thread. Selecting a row stores
 * its __script value in popupScript and opens a popup, whose script button displays that text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KankuruLL;
using KMO;
using NorriNix.Properties;
using Microsoft.SqlServer.Management.Common;
using System.Data;
using System.Threading;
using System.Windows.Threading;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for MissingIndex.xaml
    /// </summary>
    public partial class MissingIndex : UserControl
    {


        #region context

        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;
        string _contexteDatabase = string.Empty;
        string _contentId = string.Empty;

        /// <summary>
        /// Set once the context is read; later reloads keep the first server, instance and
        /// database, and the label is not refreshed.
        /// </summary>
        bool _isContextLoaded = false;
 
        #endregion

        public MissingIndex(string pContentId)
        {
            
            InitializeComponent();
            _contentId = pContentId;
            // Row selection drives the popup, so the handler is attached as soon as the grid
            // exists.
            Kdg.RowSelect += new EventHandler(kdg_RowSelect);
         
        }

        public void ChargerGrid()
        {
            ChargerContexte();
            Thread t = new Thread(new ThreadStart(AsyncChargerGrid));
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start();

        }

        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _contexteDatabase = MyContext.GetDatabase();
                _isContextLoaded = true;
                // Shows which instance and database the grid belongs to; it is set only on the
                // first load.
                LblContext.Content = MyContext.GetInstanceLong() + "/" + MyContext.GetDatabase();
            }
         
        }
        private void BuLoader_Click(object sender, EventArgs e)
        {
            // Closes the popup before reloading, so it doesn't describe a row that the new data
            // replaces.
            PopupMoreInfo.IsOpen = false;
            ChargerGrid();
        }

        private void AsyncChargerGrid()
        {
            // Runs on the worker thread, so the animation is shown through its dispatcher.
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => busyAnimation.Visibility = Visibility.Visible));

            DataTable dt = null;
            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(
                               DispatcherPriority.Normal,
                               new Action(
                               delegate()
                               {
                                   ExceptionBox eb = new ExceptionBox(ex, false);
                                   eb.ShowDialog();
                               }
                               ));
            }

            // Hides the animation in every case, and swaps in the new table only when the load
            // succeeded.
            this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(
                    delegate()
                    {
                        if (dt != null)
                        {
                            Kdg.dt = dt;
                        }
                        busyAnimation.Visibility = Visibility.Collapsed;

                    }
                    ));
        }

        private DataTable _chargerGrid()
        {
            try
            {
                K_Serveur kserveur = new K_Serveur(_contexteServer);
                K_Instance kinst = new K_Instance(_contexteInstance, kserveur.Id);
                Microsoft.SqlServer.Management.Smo.Server svr = kinst.GetServer();
                // The database is looked up by name in the connected server's SMO database
                // collection.
                DataTable dt = KDatabase.GetMissingIndexes( svr.Databases[_contexteDatabase] );
                svr.ConnectionContext.Disconnect();
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

       /// <summary>
       /// Script of the last selected row, written by kdg_RowSelect and read by BuScript_Click.
       /// </summary>
       string popupScript = string.Empty;

        private void BuScript_Click(object sender, RoutedEventArgs e)
        {
            PopupMoreInfo.IsOpen = false;
            string t = popupScript; 
            // The script is shown by wrapping it as an exception message in an ExceptionBox; Show
            // keeps the box non-modal, unlike the error boxes.
            ExceptionBox eb = new ExceptionBox(new Exception( t ),true);
            eb.Show();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PopupMoreInfo.IsOpen = false;
        }

        private void kdg_RowSelect(object sender, EventArgs e)
        {
            KankuruDataGrid kdg = sender as KankuruDataGrid;
            if (kdg != null)
            {
                DataGrid dg = kdg.dg;

                if (dg != null )
                  
                   if (dg.SelectedItem is System.Data.DataRowView)
                   {
                       PopupMoreInfo.IsOpen = false;
                    System.Data.DataRowView rv = dg.SelectedItem as System.Data.DataRowView;

                        // A DBNull script becomes an empty string, which disables the script
                        // button below.
                        popupScript = rv["__script"].ToString();
                        

                       
                        BuScript.IsEnabled = !string.IsNullOrEmpty(popupScript);

                        // The popup is closed and reopened on each selection, so it appears again
                        // even when it was already open.
                        PopupMoreInfo.IsOpen = true;
                    }
            }
        }


    

    }
}
