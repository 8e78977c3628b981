/*
 * Dialog that creates or edits a K_Instance attached to a server chosen from a combo filled by
 * ToolBox.ListeDesServeurLibelle. Passing a K_Instance puts the form in edit mode, passing a
 * server id only preselects that server, and passing nothing gives an empty form. Every change to
 * the name, port, server, login, password or auth mode disables Apply. Only a successful
 * BuTestConn_Click enables it again, so the values saved are the ones last tested. Apply refuses a
 * name that already exists on the server, then creates or updates the record, clears the
 * configuration cache and reloads the main window's server explorer.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Data.Sql;
using KankuruLL;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for AddInstance.xaml
    /// </summary>
    public partial class AddInstance : Window
    {
        /// <summary>
        /// Instance being edited, or null when the dialog creates a new one; BuApply_Click branches
        /// on this.
        /// </summary>
        K_Instance myInstance;
        /// <summary>
        /// Server id to preselect when the dialog is opened from a server; 0 means none, because
        /// Window_Loaded skips preselection on 0.
        /// </summary>
        int _serveurSelectionne;

        public AddInstance()
        {
            InitializeComponent();
        }

        public AddInstance(K_Instance param)
        {
            // Stored before InitializeComponent; the form is only filled from it later, in
            // Window_Loaded.
            myInstance = param;
            InitializeComponent();
        }

        public AddInstance(int serveurId)
        {
            InitializeComponent();
            _serveurSelectionne = serveurId;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Windows authentication is the default for a new instance; edit mode overrides it
            // below from AuthMode.
            RbAuthWindow.IsChecked = true;

            foreach (System.Data.DataRow r in ToolBox.ListeDesServeurLibelle().Rows)
            {
                ComboBoxItem cbItem = new ComboBoxItem();
                // The id goes into Tag as a string, so later matches compare ToString() values
                // rather than integers.
                cbItem.Tag = r["id"].ToString();
                cbItem.Content = r["name"].ToString();
                ComboServer.Items.Add(cbItem);
            }

            if (myInstance != null)
            {
                TxtName.Text = myInstance.Name;
                TxtDescription.Text = myInstance.Description;
                TxtPort.Text = myInstance.IpPort;

                // The loop does not stop at the first match, so if several items shared an id the
                // last one would stay selected.
                foreach (ComboBoxItem cbItem in ComboServer.Items)
                {
                    if (cbItem.Tag.ToString() == myInstance.K_serveur_id.ToString())
                    {
                        ComboServer.SelectedItem = cbItem;
                    }
                }

                // AuthMode 1 matches the value BuApply_Click writes for the Windows button; any
                // other value is shown as SQL login with the stored user and password.
                if (myInstance.AuthMode == 1)
                {
                    RbAuthWindow.IsChecked = true;
                    RbAuthSql.IsChecked = false;
                }
                else
                {
                    RbAuthSql.IsChecked = true;
                    RbAuthWindow.IsChecked = false;
                    TxtLogin.Text = myInstance.AuthUser;
                    TxtPassword.Password = myInstance.AuthPsw;
                }
            }

            // Only the serveurId constructor sets this, and that constructor leaves myInstance
            // null, so it never competes with the edit-mode selection above.
            if (_serveurSelectionne != 0)
            {
                foreach (ComboBoxItem cbItem in ComboServer.Items)
                {
                    if (cbItem.Tag.ToString() == _serveurSelectionne.ToString())
                    {
                        ComboServer.SelectedItem = cbItem;
                    }
                }
            }
        }

        /// <summary>
        /// The two radio buttons are kept exclusive by hand; switching to Windows mode also clears
        /// and locks the credentials so none are saved with AuthMode 1.
        /// </summary>
        private void RbAuthWindow_Checked(object sender, RoutedEventArgs e)
        {
            RbAuthSql.IsChecked = false;
            TxtLogin.Text = "";
            TxtPassword.Password = "";
            TxtLogin.IsEnabled = false;
            TxtPassword.IsEnabled = false;
            DesactiverApply();
        }

        /// <summary>
        /// The credentials become editable but keep their text, so nothing is lost until Windows
        /// mode is chosen again.
        /// </summary>
        private void RbAuthSql_Checked(object sender, RoutedEventArgs e)
        {
            RbAuthWindow.IsChecked = false;
            TxtLogin.IsEnabled = true;
            TxtPassword.IsEnabled = true;
            DesactiverApply();
        }

        private void BuCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BuApply_Click(object sender, RoutedEventArgs e)
        {
            int _ServeurSelectionne = 0;

            // Example: a selected item tagged "7" yields 7; with no selection, or a tag that does
            // not parse, the value stays 0 and the save is refused.
            if (ComboServer.SelectedIndex != -1)
            {
                int.TryParse(((ComboBoxItem)ComboServer.SelectedItem).Tag.ToString(), out _ServeurSelectionne);
            }

            if (_ServeurSelectionne == 0)
            {
                ExceptionBox dialog = new ExceptionBox(new Exception("you must select a server"), true);
                dialog.ShowDialog();
                return;
            }

            string _texte;
            int _typeAuth;
            string _login;
            string _psw;

            // An empty name falls back to "Default", which is also the name used for the duplicate
            // check.
            if (TxtName.Text != string.Empty)
                _texte = TxtName.Text;
            else
                _texte = "Default";

            if (RbAuthWindow.IsChecked.Value)
            {
                _typeAuth = 1;
                _login = string.Empty;
                _psw = string.Empty;
            }
            else
            {
                _typeAuth = 2;
                _login = TxtLogin.Text;
                _psw = TxtPassword.Password;
            }

            // ExisteDeja gets 0 as its last argument for a new instance and the instance's own Id
            // when editing.
            if (myInstance == null)
            {
                K_Instance ins = new K_Instance();
                if (ins.ExisteDeja(_texte, _ServeurSelectionne, 0))
                {
                    ExceptionBox dialog = new ExceptionBox(new Exception("This instance already exists on this server"), true);
                    dialog.ShowDialog();
                    return;
                }
                else
                {
                    ins.Creer(_texte, TxtDescription.Text, TxtPort.Text, _typeAuth, _login, _psw, _ServeurSelectionne);
                }
            }
            else
            {
                if (myInstance.ExisteDeja(_texte, _ServeurSelectionne, myInstance.Id))
                {
                    ExceptionBox dialog = new ExceptionBox(new Exception("This instance already exists on this server"), true);
                    dialog.ShowDialog();
                    return;
                }
                else
                {
                    myInstance.MettreAJour(_texte, TxtDescription.Text, TxtPort.Text, _typeAuth, _login, _psw, _ServeurSelectionne);
                }
            }

            // Runs after the create or update and before the explorer reload; each early return
            // above skips both.
            K_Configuration.ViderCache();

            MyContext.GetMainWindow().ChargerServerExplorer();
            Close();
        }

        /// <summary>
        /// Repeats BuApply_Click's input rules so the connection tested matches what Apply would
        /// save.
        /// </summary>
        private void BuTestConn_Click(object sender, RoutedEventArgs e)
        {
            int _ServeurSelectionne = 0;

            if (ComboServer.SelectedIndex != -1)
            {
                int.TryParse(((ComboBoxItem)ComboServer.SelectedItem).Tag.ToString(), out _ServeurSelectionne);
            }

            if (_ServeurSelectionne == 0)
            {
                ExceptionBox dialog = new ExceptionBox(new Exception("you must select a server"), true);
                dialog.ShowDialog();
                return;
            }

            string _texte;
            int _typeAuth;
            string _login;
            string _psw;

            if (!string.IsNullOrEmpty(TxtName.Text))
                _texte = TxtName.Text;
            else
                _texte = "Default";

            if (RbAuthWindow.IsChecked.Value)
            {
                _typeAuth = 1;
                _login = string.Empty;
                _psw = string.Empty;
            }
            else
            {
                _typeAuth = 2;
                _login = TxtLogin.Text;
                _psw = TxtPassword.Password;
            }

            K_Sql ksql = new K_Sql();
            try
            {
                // A failure while opening or testing goes to the catch, which shows the full
                // exception and returns before Apply is enabled.
                ksql.OuvreConnection(GetConnectionString(_ServeurSelectionne, _typeAuth, _login, _psw, TxtPort.Text, _texte));
                ksql.k_TestConnection();
                ksql.FermeConnection();

                // Success is reported through ExceptionBox in its plain-message mode (second
                // argument true), which hides the stack trace.
                ExceptionBox dialog = new ExceptionBox(new Exception("Connection Successfull"), true);
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                ExceptionBox dialog = new ExceptionBox(ex, false);
                dialog.ShowDialog();
                return;
            }

            // Only reached after a successful test; any later field change disables Apply again
            // through DesactiverApply.
            BuApply.IsEnabled = true;
        }

        /// <summary>
        /// Fills a new K_Instance with the form's values and asks it for ChaineConnexion; the host
        /// name comes from the chosen K_Serveur, and the object is never passed to Creer.
        /// </summary>
        private string GetConnectionString(int pServer, int pAuthMode, string pLogin, string pPassword, string pPort, string pNom)
        {

            K_Instance inst = new K_Instance();
            K_Serveur serv = new K_Serveur(pServer);

            inst.K_serveur_id = pServer;
            inst.IpName = serv.IpName;
            inst.AuthMode = pAuthMode;
            inst.AuthPsw = pPassword;
            inst.AuthUser = pLogin;
            inst.IpPort = pPort;
            inst.Name = pNom;

            return inst.ChaineConnexion();
        }


        private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            DesactiverApply();
        }

        private void TxtPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            DesactiverApply();
        }

        private void ComboServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DesactiverApply();
        }

        private void TxtLogin_TextChanged(object sender, TextChangedEventArgs e)
        {
            DesactiverApply();
        }

        private void TxtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            DesactiverApply();
        }

        /// <summary>
        /// Every field-change handler calls this, so after any edit Apply needs a new successful
        /// connection test.
        /// </summary>
        private void DesactiverApply()
        {
            BuApply.IsEnabled = false;
        }
    }
}
