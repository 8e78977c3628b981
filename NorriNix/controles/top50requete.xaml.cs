/*
 * A WPF control that fetches the queries returned by KMO.KServer.GetTop50Queries for the context's
 * server and instance and shows them in the kdg grid, ordered by the column tagged on the selected
 * comboBoxSort item. ChargerGrid runs on both a sort change and a loader button click. It reads
 * the context and the sort tag on the UI thread, then starts a registered worker thread. The
 * worker does the server call and sends every UI change back through the Dispatcher.
 */
using System;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Les 50 requêtes du cache des plans, triées par la colonne choisie
    /// </summary>
    public partial class top50requete : UserControl
    {
        private string _contexteServer = String.Empty;
        private string _contexteInstance = String.Empty;
        private string _contentId = String.Empty;
        /// <summary>
        /// Once true, the server and instance names are never read again, so a context change after
        /// the first load is not picked up.
        /// </summary>
        private bool _isContextLoaded = false;

        public top50requete(string pContentId)
        {
            // l'id d'abord : la sélection du premier tri lance le chargement pendant InitializeComponent
            this._contentId = pContentId;
            InitializeComponent();
        }

        public void ChargerGrid()
        {
            this.ChargerContexte();

            Thread readHelper = new Thread(AsyncChargerGrid);
            KankuruHelper.RegisterThread(readHelper, this._contentId);
            // le tri est lu ici, sur le thread de l'interface
            string param = ((ComboBoxItem)comboBoxSort.SelectedItem).Tag.ToString();
            // The tag string arrives in AsyncChargerGrid as its object parameter and becomes the
            // sort argument of the query.
            readHelper.Start(param);
        }

        /// <summary>
        /// Runs on the UI thread before the worker starts, so the worker only reads the two string
        /// fields.
        /// </summary>
        private void ChargerContexte()
        {
            if (!this._isContextLoaded)
            {
                this._contexteServer = MyContext.GetServer();
                this._contexteInstance = MyContext.GetInstance();
                this._isContextLoaded = true;
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            this.ChargerGrid();
        }

        /// <summary>
        /// The three BeginInvoke calls share one priority, so the dispatcher runs them in the order
        /// queued: show the busy animation, then any error box, then the grid update.
        /// </summary>
        private void AsyncChargerGrid(object param)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
            {
                this.busyAnimation.Visibility = Visibility.Visible;
            }));

            DataTable dt = null;
            try
            {
                K_Serveur serveur = new K_Serveur(this._contexteServer);
                K_Instance instance = new K_Instance(this._contexteInstance, serveur.Id);
                Microsoft.SqlServer.Management.Smo.Server srv = instance.GetServer(-1, -1);
                dt = KMO.KServer.GetTop50Queries(srv, (string)param, 50);
                srv.ConnectionContext.Disconnect();
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
                {
                    ExceptionBox eb = new ExceptionBox(ex, false);
                    eb.ShowDialog();
                }));
            }

            // en cas d'erreur la grille garde ses lignes
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
            {
                if (dt != null)
                {
                    this.kdg.dt = dt;
                }
                // Hidden on both success and failure, since this step runs after the try block
                // either way.
                this.busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        private void comboBoxSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.ChargerGrid();
        }
    }
}
