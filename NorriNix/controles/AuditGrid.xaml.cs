/*
 * Shows, in a grid, the DataTable that an audit query returns for the database selected in
 * MyContext. ChargerGrid first captures the server, instance and database on the calling thread.
 * It then starts a worker thread, registered under the content id. The worker opens a K_Sql
 * connection, runs the query delegate and closes the connection. It sends the busy indicator, any
 * error box and the result back to the UI through the Dispatcher. Subclasses only supply the
 * description and the query.
 */
namespace NorriNix.controles
{
    using KankuruLL;
    using System;
    using System.Data;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    /// <summary>
    /// Audit de la base sélectionnée : une requête K_Sql.k_Audit_... dans une grille (voir Audits.cs)
    /// </summary>
    public partial class AuditGrid : UserControl
    {
        /// <summary>
        /// Receives a K_Sql that is already open on the context database. The control opens the
        /// connection before the call and closes it afterwards.
        /// </summary>
        readonly Func<K_Sql, DataTable> _requete;
        /// <summary>
        /// The context is captured once. Later loads reuse the first server, instance and database,
        /// even if the selection has changed since.
        /// </summary>
        bool _isContextLoaded = false;
        string _contentId;
        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;
        string _contexteDb = string.Empty;

        public AuditGrid(string pContenId, string description, Func<K_Sql, DataTable> requete)
        {
            this.InitializeComponent();
            _contentId = pContenId;
            label1.Content = description;
            _requete = requete;
        }

        public void ChargerGrid()
        {
            // Reading the context before the thread starts means the worker only uses the strings
            // captured here.
            ChargerContexte();
            Thread thLoad = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(thLoad, _contentId);
            thLoad.Start();
        }

        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _contexteDb = MyContext.GetDatabase();
                _isContextLoaded = true;
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }

        private void AsyncChargerGrid()
        {
            this.busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
            {
                this.busyAnimation.Visibility = Visibility.Visible;
            }));

            // dt stays null when the query throws. The last dispatch then keeps the grid's
            // previous rows and only hides the busy animation.
            DataTable dt = null;
            try
            {
                dt = _chargerGrid();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    ExceptionBox box = new ExceptionBox(ex, false);
                    box.ShowDialog();
                }));
            }

            // Runs whether the query succeeded or failed, so the busy animation is always hidden.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
            {
                if (dt != null)
                {
                    this.dataGrid1.ItemsSource = dt.DefaultView;
                }
                this.busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        private DataTable _chargerGrid()
        {
            // Looks up the server by name, then finds the instance by its name and that server's
            // id.
            K_Serveur server = new K_Serveur(_contexteServer);
            K_Instance instance = new K_Instance(_contexteInstance, server.Id);
            K_Sql sql = new K_Sql();
            sql.OuvreConnection(instance, _contexteDb);
            DataTable dt = _requete(sql);
            sql.FermeConnection();
            return dt;
        }
    }
}
