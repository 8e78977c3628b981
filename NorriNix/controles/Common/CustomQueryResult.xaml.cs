/*
 * Runs a SQL script read from a file against a database and shows the resulting table in a grid.
 * LoadGrid takes the server, instance and database from MyContext once. It then starts a
 * background thread registered under the content id. That thread reads the file, executes the
 * script through SMO, and passes the table and the busy-indicator state back to the UI dispatcher.
 * If reading or executing fails, the error is shown in an ExceptionBox on the UI thread and the
 * grid keeps its previous rows.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Data;

using KankuruLL;
using Microsoft.SqlServer.Management.Smo;

namespace NorriNix.controles.Common
{
    /// <summary>
    /// Logique d'interaction pour CustomQueryResult.xaml
    /// </summary>
    public partial class CustomQueryResult : UserControl
    {
        string _contextServer = string.Empty;
        string _contextInstance = string.Empty;
        string _contextDb = string.Empty;
        string _contentId = string.Empty;
        /// <summary>
        /// Set by LoadContext so the context captured on the first load is reused on every later
        /// reload, even if MyContext has changed since.
        /// </summary>
        bool _isContextLoaded = false;
        string _query = string.Empty;
        string _fileName = string.Empty;

        public CustomQueryResult(string pContentId, string fileName)
        {
            InitializeComponent();

            this._contentId = pContentId;
            this._fileName = fileName;
        }

        public void LoadGrid()
        {
            // The context is read on the calling thread before the worker starts; the worker only
            // reads the cached fields.
            this.LoadContext();            
            System.Threading.Thread t = new System.Threading.Thread(this.AsyncLoadGrid);
            KankuruHelper.RegisterThread(t, _contentId);

            t.Start();
        }
        private void LoadContext()
        {
            if (!this._isContextLoaded)
            {
                _contextServer = MyContext.GetServer();
                _contextInstance = MyContext.GetInstance();
                _contextDb = MyContext.GetDatabase();
                _isContextLoaded = true;
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            this.LoadGrid();
        }

        private void AsyncLoadGrid()
        {
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                 (Action)(() =>
                 {
                     busyAnimation.Visibility = Visibility.Visible;
                 }));

            DataTable dt = null;

            try
            {
                // The file is reread on each load, so edits to the script show up on the next
                // reload.
                _query = System.IO.File.ReadAllText(this._fileName);
                dt = this._loadGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
               (Action)(() =>
               {
                   ExceptionBox a = new ExceptionBox(ex, false);
                   a.ShowDialog();
               }));
            }

            // Queued whether or not the try failed, so the busy indicator is hidden in both cases;
            // after a failure dt is still null and the grid is left unchanged.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
               (Action)(() =>
               {
                   if (dt != null) {kdg.dt = dt;}
                   busyAnimation.Visibility = Visibility.Hidden;
               }));
        }


        private DataTable _loadGrid()
        {
            try
            {
                K_Serveur serv = new K_Serveur(this._contextServer);
                K_Instance inst = new K_Instance(this._contextInstance, serv.Id);

                Server server = inst.GetServer();

                // An empty database context falls back to master, and the fallback is stored in
                // the field, so later loads also use master.
                if (string.IsNullOrEmpty(this._contextDb)) { this._contextDb = "master"; }

                // Only the first table of the returned DataSet is kept; a script producing several
                // result sets shows just the first.
                DataTable dt = server.Databases[this._contextDb].ExecuteWithResults(_query).Tables[0];

                server.ConnectionContext.Disconnect();

                return dt;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
    }
}
