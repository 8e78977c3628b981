/*
 * Imports a delimited text file into a table chosen through three chained combos: instance, then
 * database, then table. Every lookup and the import itself go through Lancer, which runs the work
 * on a registered thread and applies the interface update it returns on the dispatcher. Picking an
 * instance empties the database and table lists and loads the databases. Picking a database
 * empties the table list and loads the tables. The import reads all inputs on the interface
 * thread, then reads the file and writes the rows on the worker.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Import d'un fichier texte délimité dans une table existante d'une base d'une instance enregistrée
    /// </summary>
    public partial class FileImporter : UserControl
    {
        private string _contentId = string.Empty;

        public FileImporter(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;

            Lancer(() =>
            {
                DataTable dt = ToolBox.GetInstanceListWithServerName();
                return () => ComboInstance.ItemsSource = dt.DefaultView;
            });
        }

        /// <summary>
        /// Exécute le travail sur un thread du document, puis l'action qu'il rend sur le thread de l'interface ;
        /// une erreur s'affiche dans une ExceptionBox
        /// </summary>
        private void Lancer(Func<Action> travail)
        {
            // Set directly, so Lancer has to be called from the interface thread.
            busyAnimation.Visibility = Visibility.Visible;
            Thread t = new Thread(() =>
            {
                // Stays null when the work throws, so the second dispatcher call then only hides
                // the busy animation.
                Action suite = null;
                try
                {
                    suite = travail();
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        ExceptionBox box = new ExceptionBox(ex, false);
                        box.ShowDialog();
                    }));
                }
                // Queued after any error box, so the busy animation goes away in every case.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    suite?.Invoke();
                    busyAnimation.Visibility = Visibility.Hidden;
                }));
            });
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start();
        }

        private void BuParcourir_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Text files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*";
            if (dlg.ShowDialog() == true)
            {
                TxtFichier.Text = dlg.FileName;
            }
        }

        private void ComboInstance_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cleared first so that lists from the previous instance do not remain while the new
            // ones load.
            ComboDb.ItemsSource = null;
            ComboTable.ItemsSource = null;
            if (ComboInstance.SelectedValue == null)
                return;
            int id = (int)ComboInstance.SelectedValue;
            Lancer(() =>
            {
                List<K_DataBase> bases = new K_Instance(id).GetListeDatabase(out Exception ex);
                // Rethrown so that Lancer shows the error and no list is set.
                if (ex != null)
                    throw ex;
                return () => ComboDb.ItemsSource = bases;
            });
        }

        private void ComboDb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboTable.ItemsSource = null;
            K_DataBase db = ComboDb.SelectedItem as K_DataBase;
            if (db == null)
                return;
            Lancer(() =>
            {
                List<K_Table> tables = db.GetListeTable(out Exception ex);
                if (ex != null)
                    throw ex;
                // Tables are shown as "schema.name", and BuImporter passes that same text back to
                // K_Table.
                return () => ComboTable.ItemsSource = tables.Select(t => t.Schema + "." + t.Nom).ToList();
            });
        }

        private void BuImporter_Click(object sender, RoutedEventArgs e)
        {
            K_DataBase db = ComboDb.SelectedItem as K_DataBase;
            // All four inputs are required. If any is missing, a message is shown and nothing
            // starts.
            if (TxtFichier.Text.Length == 0 || TxtSeparateur.Text.Length == 0 || db == null || ComboTable.SelectedItem == null)
            {
                ExceptionBox box = new ExceptionBox(new Exception("Choose a file, a separator, a database and a table"), true);
                box.ShowDialog();
                return;
            }
            // lus ici, sur le thread de l'interface
            string fichier = TxtFichier.Text;
            // When typed as the two characters backslash and t, the separator becomes a tab
            // character. Any other text is used as is.
            string separateur = TxtSeparateur.Text == "\\t" ? "\t" : TxtSeparateur.Text;
            // The header flag goes both to the file reader and to the import.
            bool entete = CBEntete.IsChecked == true;
            K_Table table = new K_Table(ComboTable.SelectedItem.ToString(), db.Nom, db.InstanceName, db.ServeurName);
            TxtResultat.Text = string.Empty;
            // Disabled so that a second import cannot start while one is running.
            BuImporter.IsEnabled = false;
            Lancer(() =>
            {
                int nb;
                try
                {
                    nb = table.Importer(ToolBox.LireFichierDelimite(fichier, separateur, entete), entete);
                }
                finally
                {
                    // Placed in finally so the button comes back even when the import fails.
                    // Lancer then shows the error.
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => BuImporter.IsEnabled = true));
                }
                // nb is read only when Importer has returned, since a throw skips this return.
                return () => TxtResultat.Text = nb + " rows imported into " + table.Schema + "." + table.Nom;
            });
        }
    }
}
