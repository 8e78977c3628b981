/*
 * Lets the user choose which databases of one server instance are stored as SSRS databases.
 * Loading and saving each run on a background thread registered through KankuruHelper, and every
 * UI change from that thread is posted back with Dispatcher.BeginInvoke. The shared
 * maListeSelection holds the chosen names: it is filled from the instance's stored SSRS list,
 * edited by the Add and Remove buttons, and read by Enregistrer when Apply is clicked. The busy
 * animation is shown before each background job and hidden when the job ends or reports an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using KankuruLL;
using System.Threading;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for ActivateSSRS.xaml
    /// </summary>
    public partial class ActivateSSRS : Window
    {
        private K_Instance monInstance;
        private K_Serveur monServeur;

        /// <summary>
        /// Liste de la selection
        /// </summary>
        private List<string> maListeSelection = new List<string>();      

        /// <summary>
        /// Constructeur
        /// </summary>
        public ActivateSSRS(K_Instance pInstance, K_Serveur pServer)
        {
            InitializeComponent();
            monInstance = pInstance;
            monServeur = pServer;
            // Shown as server\instance; for example, server SRV01 with instance PROD gives
            // SRV01\PROD.
            TxtInstanceName.Text = monServeur.Name + "\\" + monInstance.Name;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {            
            busyAnimation.Visibility = Visibility.Visible;
            //ajouter le thread 
            Thread t1 = new Thread(ChargerListeDB);
            KankuruHelper.RegisterThread(t1, string.Empty);
            t1.Start();
        }

        private void ChargerListeDB()
        {
            Exception _ex = null;

            // charger la liste des bases de données dans la combo
            List<K_DataBase> maListeDB = this.monInstance.GetListeDatabase(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(_ex, false);
                    eb.ShowDialog();
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
            }
            // This is posted after any error box at the same priority, so the dispatcher runs the
            // two in that order. The combo items are created inside the post because WPF controls
            // may only be touched on the UI thread.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                foreach (K_DataBase kdb in maListeDB)
                {
                    ComboBoxItem cbi = new ComboBoxItem();
                    // Tag and Content both carry the database name, and buAdd_Click reads the name
                    // back from the Tag.
                    cbi.Tag = kdb.Nom.ToString();
                    cbi.Content = kdb.Nom.ToString();
                    this.comboListDB.Items.Add(cbi);
                }
            }));

            // Runs on the same background thread, so the SSRS list is only requested after the
            // database list call has returned.
            ChargerListeSelectionne();
        }

        /// <summary>
        /// Fonction qui charge la liste des bases selectionnees dans le listbox
        /// </summary>
        private void ChargerListeSelectionne()
        {
            Exception _ex = null;
            // charger la liste des bases selectionnees pour etre SSRS
            this.maListeSelection = this.monInstance.GetSSRSDatabase(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(_ex, false);
                    eb.ShowDialog();
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // Queued behind the combo fill posted by ChargerListeDB, so in the normal path the
                // busy animation is hidden only once both lists are on screen.
                PopulerGrid();
                //enlever le canvas
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }


        private void buAdd_Click(object sender, RoutedEventArgs e)
        {
            // si la liste n'est pas deja selectionnée
            if (this.comboListDB.SelectedItem != null)
            {
                string nom = ((ComboBoxItem)this.comboListDB.SelectedItem).Tag.ToString();
                // Names that are already chosen are skipped, so the list holds each database once
                // and adding an existing name does nothing.
                if (!this.maListeSelection.Contains(nom))
                {
                    this.maListeSelection.Add(nom);
                    PopulerGrid();
                }
            }
        }

        /// <summary>
        /// Fonction qui charge ce listbox
        /// </summary>
        private void PopulerGrid()
        {
            // The list box is rebuilt from scratch out of maListeSelection, so it mirrors the list
            // after each add or remove.
            this.listBoxSelectedDB.Items.Clear();
            // charger le listbox
            foreach (string value in this.maListeSelection)
            {
                ListBoxItem lbi = new ListBoxItem();
                lbi.Content = value;
                this.listBoxSelectedDB.Items.Add(lbi);
            }
        }

        private void buRemove_Click(object sender, RoutedEventArgs e)
        {
            // si un element est selectionné
            if (listBoxSelectedDB.SelectedItem != null)
            {
                // The name is read back from the item's Content, which PopulerGrid set to the
                // database name.
                string nom = ((ListBoxItem)this.listBoxSelectedDB.SelectedItem).Content.ToString();
                if (this.maListeSelection.Contains(nom))
                {
                    this.maListeSelection.Remove(nom);
                    PopulerGrid();
                }
            }
        }

        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buApply_Click(object sender, RoutedEventArgs e)
        {          
            busyAnimation.Visibility = Visibility.Visible;
            //ajouter le thread 
            Thread t1 = new Thread(Enregistrer);
            KankuruHelper.RegisterThread(t1, string.Empty);
            t1.Start();
        }

        /// <summary>
        /// Saves in three steps and stops at the first failure: every chosen name is checked with
        /// IsSSRSDb, then all stored SSRS entries of the instance are deleted, then one entry is
        /// created per name. For example, with A and B chosen, if B fails the check, an error
        /// naming B is shown and nothing is deleted. If both pass but creating B returns a message,
        /// A is stored, the old entries are gone, and the window stays open showing that message.
        /// </summary>
        private void Enregistrer()
        {
            Exception _ex = null;            
            bool checkingok = true;
            // 1) vérifier que chaque base est SSRS
            foreach (string nomDb in this.maListeSelection)
            { 
                K_SSRSDb monSSRSDb = new K_SSRSDb(this.monInstance.Id, nomDb);
                // An exception from the check and a false result are reported separately: the
                // first shows the exception itself, the second builds an error that names the
                // database.
                checkingok = monSSRSDb.IsSSRSDb(out _ex);
                if (_ex != null)
                {
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        ExceptionBox eb = new ExceptionBox(_ex, false);
                        eb.ShowDialog();
                        busyAnimation.Visibility = Visibility.Hidden;
                    }));
                    return;
                }
                else
                { 
                    if (checkingok == false)
                    {
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                        {
                            ExceptionBox eb = new ExceptionBox(new Exception("Checking SSRS Database error : The database '" + nomDb + "' is not a valid SSRS Database"), true);
                            eb.ShowDialog();
                            busyAnimation.Visibility = Visibility.Hidden;
                        }));
                        return;
                    }                
                }
            }
            _ex = null;

            // supprimer toutes les ssrsdb data de l'instance
            this.monInstance.SupprimerAllSSRSDb(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(_ex, false);
                    eb.ShowDialog();
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
                return;              
            }
            string _message = string.Empty;

            // enregistrer les dbssrs selectionnes comme dbssrs dans la base de données
            foreach (string nomDb in this.maListeSelection)
            {
                K_SSRSDb monDBSSRS = new K_SSRSDb(this.monInstance.Id, nomDb);
                string _messageDb;
                monDBSSRS.Creer(out _messageDb);
                if (!string.IsNullOrEmpty(_messageDb))
                {
                    // Messages from each Creer call are joined with spaces so that one box lists
                    // every failed insert; a null or empty message counts as success.
                    _message += _messageDb + " ";
                }
            }
            if (_message != string.Empty)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox eb = new ExceptionBox(new Exception("Insert SSRS Databases error : " + _message), true);
                    eb.ShowDialog();
                    busyAnimation.Visibility = Visibility.Hidden;                    
                }));
                return;
            }

            // vider les caches
            K_Configuration.ViderCache();

            // fermer fenetre
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // Closing is posted to the UI thread and is reached only when every insert
                // returned no message.
                this.Close();
            }));
        }
    }
}
