/*
 * Dialog that creates or edits a K_Serveur with a name, description, IP or host name, and a group
 * chosen from a combo. Passing a K_Serveur selects edit mode and fills the text boxes; passing a
 * group id only preselects that group. Apply checks the required fields and refuses a name that
 * ExisteDeja reports. It then creates or updates the record, clears the configuration cache and
 * reloads the main window's server explorer.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for AddServer.xaml
    /// </summary>
    public partial class AddServer : Window
    {
        /// <summary>
        /// Null when creating; BuApply_Click branches on it.
        /// </summary>
        K_Serveur myServer;
        int _groupeSelectionne;

        public AddServer()
        {
            InitializeComponent();
        }

        public AddServer(K_Serveur param)
        {
            myServer = param;
            InitializeComponent();
            // The text boxes can be filled here because InitializeComponent has just created them;
            // the group is selected later in Window_Loaded, once the combo is filled.
            TxtName.Text = myServer.Name;
            TxtDescription.Text = myServer.Description;
            TxtIpName.Text = myServer.IpName;
        }

        public AddServer(int groupeId)
        {
            InitializeComponent();
            _groupeSelectionne = groupeId;
        }

        private void BuCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BuApply_Click(object sender, RoutedEventArgs e)
        {
            // The host check runs before the name check, so when both are empty only the host
            // message is shown.
            if (TxtIpName.Text == "")
            {
                ExceptionBox dialog = new ExceptionBox(new Exception("Ip Adress or Host Name is requisite"), true);
                dialog.ShowDialog();
                return;
            }

            if (TxtName.Text == "")
            {
                ExceptionBox dialog = new ExceptionBox(new Exception("Server Name is requisite"), true);
                dialog.ShowDialog();
                return;
            }

            // Window_Loaded always adds and preselects "Default Group", so a selection exists; its
            // tag "0" is what gets passed for a server with no group.
            string letag = ((ComboBoxItem)ComboGroup.SelectedItem).Tag.ToString();

            if (myServer == null)
            {
                K_Serveur serv = new K_Serveur();
                // 0 is passed when creating; when editing, the server's own Id is passed instead.
                if (serv.ExisteDeja(TxtName.Text, 0))
                {
                    ExceptionBox dialog = new ExceptionBox(new Exception("This server name already exists on this server"), true);
                    dialog.ShowDialog();
                    return;
                }

                serv.Creer(TxtName.Text, TxtDescription.Text, TxtIpName.Text, letag);
            }
            else
            {
                if (myServer.ExisteDeja(TxtName.Text, myServer.Id))
                {
                    ExceptionBox dialog = new ExceptionBox(new Exception("This server name already exists on this server"), true);
                    dialog.ShowDialog();
                    return;
                }

                myServer.MettreAJour(TxtName.Text, TxtDescription.Text, TxtIpName.Text, letag);
            }

            K_Configuration.ViderCache();

            MyContext.GetMainWindow().ChargerServerExplorer();
            Close();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // When _groupeSelectionne is 0 and no server is being edited, the preselection steps
            // below do nothing and this item stays selected.
            ComboBoxItem cbItem = new ComboBoxItem();
            cbItem.Tag = "0";
            cbItem.Content = "Default Group";
            cbItem.IsSelected = true;
            ComboGroup.Items.Add(cbItem);

            foreach (System.Data.DataRow r in ToolBox.ListeDesGroupesLibelle().Rows)
            {
                cbItem = new ComboBoxItem();
                cbItem.Tag = r["id"].ToString();
                cbItem.Content = r["name"].ToString();
                ComboGroup.Items.Add(cbItem);
            }

            if (myServer != null)
            {
                // Selects the server's current group by comparing Groupe's string form with the
                // item tags; if nothing matches, Default Group stays selected.
                foreach (ComboBoxItem cbItem2 in ComboGroup.Items)
                {
                    if (cbItem2.Tag.ToString() == myServer.Groupe.ToString())
                    {
                        ComboGroup.SelectedItem = cbItem2;
                    }
                }
            }

            if (_groupeSelectionne != 0)
            {
                foreach (ComboBoxItem cbItem2 in ComboGroup.Items)
                {
                    if (cbItem2.Tag.ToString() == _groupeSelectionne.ToString())
                    {
                        ComboGroup.SelectedItem = cbItem2;
                    }
                }
            }

        }
    }
}
