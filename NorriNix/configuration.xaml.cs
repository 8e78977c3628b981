/*
 * A window for editing connection and preference settings, read and saved through K_Configuration
 * as ConfigurationData with "0" and "1" flag strings. On OK it saves the settings first. It then
 * opens a SQL Server connection through SMO: it creates the named database and runs the upgrade
 * steps when the database is missing and the user confirms, or checks that an existing database
 * has a k_instances table. GetConn reads the stored settings, so the save must come before these
 * checks. Finally it reloads the main window's server explorer, or restarts the application if
 * there is no main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for Configuration.xaml
    /// </summary>
    public partial class Configuration : Window
    {
        public Configuration()
        {
            InitializeComponent();
            ChargerInfoXML();
        }

        /// <summary>
        /// Any stored flag other than "0", including empty, selects the Yes option. The theme item
        /// is selected by matching its Tag text, and no item is selected when none matches.
        /// </summary>
        private void ChargerInfoXML()
        {
            ConfigurationData __data = K_Configuration.GetRegistreConfig();
            TxtIp.Text = __data.Instance;
            TxtDatabase.Text = __data.Catalog;
            TxtUser.Text = __data.Uid;
            TxtPsw.Password = __data.Psw;
            if (__data.AutoUpdate == "0")
                AutoUpdateNo.IsChecked = true;
            else
                AutoUpdateYes.IsChecked = true;
            if (__data.AutoStartDashboard == "0")
                AutoStartNo.IsChecked = true;
            else
                AutoStartYes.IsChecked = true;
            if (__data.AutoCollapseDashboard == "0")
                AutoCollapseNo.IsChecked = true;
            else
                AutoCollapseYes.IsChecked = true;
            if (__data.EnableHistory == "0")
                HistoryNo.IsChecked = true;
            else
                HistoryYes.IsChecked = true;

            foreach (ComboBoxItem __item in ComboTheme.Items)
            {
                if (__item.Tag.ToString() == __data.Theme)
                {
                    __item.IsSelected = true;
                }
            }
        }

        private void BuOk_Click(object sender, RoutedEventArgs e)
        {
            // Only empty text is rejected; whitespace passes.
            if (TxtIp.Text == "")
            {
                ExceptionBox ebox = new ExceptionBox(new Exception("Ip Adress or Host Name \\ Instance is requisite"), true);
                ebox.ShowDialog();
                return;
            }
            if (TxtDatabase.Text == "")
            {
                ExceptionBox ebox = new ExceptionBox(new Exception("Database Name is requisite"), true);
                ebox.ShowDialog();
                return;
            }
            K_Configuration.ViderCache();
            try
            {
                // Auth mode "1" means both user and password are empty, and GetConn then uses
                // Windows login. A password of "x" with no user gives "2", which is a SQL login
                // with an empty user name.
                string _authMode = "1";
                if (TxtUser.Text != "" || TxtPsw.Password != "")
                {
                    _authMode = "2";
                }

                // Auto-update defaults to on and only an explicit No turns it off. The other three
                // flags default to off and only Yes turns them on.
                string _autoUpdate = "1";
                if (AutoUpdateNo.IsChecked.Value == true)
                {
                    _autoUpdate = "0";
                }


                string _autoDashboard = "0";
                if (AutoStartYes.IsChecked.Value == true)
                    _autoDashboard = "1";
                string _autoCollapseDashboard = "0";
                if (AutoCollapseYes.IsChecked.Value == true)
                    _autoCollapseDashboard = "1";
                string _history = "0";
                if (HistoryYes.IsChecked.Value == true)
                    _history = "1";

                // The theme stays empty when nothing is selected or the selected item has no Tag.
                string _theme = "";
                ComboBoxItem xx = ComboTheme.SelectedItem as ComboBoxItem;
                if (xx != null)
                {
                    if (xx.Tag != null)
                    {
                        _theme = xx.Tag.ToString();
                    }
                }

                ConfigurationData __data = new ConfigurationData()
                {
                    Instance = TxtIp.Text,
                    Catalog = TxtDatabase.Text,
                    AuthMode = _authMode,
                    Uid = TxtUser.Text,
                    Psw = TxtPsw.Password,
                    AutoUpdate = _autoUpdate,
                    Theme = _theme,
                    AutoStartDashboard = _autoDashboard,
                    AutoCollapseDashboard = _autoCollapseDashboard,
                    EnableHistory = _history

                };
                // Saved before the database checks, so GetConn connects with these new values. A
                // later failure or a declined creation leaves the settings saved.
                K_Configuration.ModifierRegistreConfig(__data);
            }
            catch (Exception ex)
            {
                ExceptionBox ebox = new ExceptionBox(ex, false);
                ebox.ShowDialog();
                return;
            }
            //Verifier si la base Kankuru existe dans le serveur
            //Creer la base Kankuru si elle n'existe pas
            try
            {
                if (!IsBaseExist(TxtDatabase.Text))
                {
                    if (MessageBox.Show("Do you want to create Kankuru Database " + TxtDatabase.Text + " ?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        // After the empty database gets its schema, the upgrade steps run one
                        // after another in the listed order.
                        CreerDatabase(TxtDatabase.Text);
                        K_Configuration.ExecuteMAJ_1_0_0_0();
                        K_Configuration.ExecuteMAJ_1_2_1_0();
                        K_Configuration.ExecuteMAJ_1_2_8_0();
                        K_Configuration.ExecuteMAJ_1_3_6_0();
                        K_Configuration.ExecuteMAJ_1_4_0_0();
                        K_Configuration.ExecuteMAJ_1_4_1_0();
                        K_Configuration.ExecuteMAJ_1_4_2_0();
                        K_Configuration.ExecuteMAJ_1_4_3_0();
                        K_Configuration.ExecuteMAJ_1_4_4_0();
                        K_Configuration.ExecuteMAJ_1_4_5_0();
                        K_Configuration.ExecuteMAJ_1_4_10_0();
                    }
                    else
                    {
                        // Declining returns and leaves the window open, with the settings already
                        // saved.
                        return;
                    }
                }
                else
                {
                    // An existing database counts as valid only when VerifierDatabase finds the
                    // k_instances table.
                    if (!VerifierDatabase(TxtDatabase.Text))
                    {
                        ExceptionBox ebox = new ExceptionBox(new Exception("The selected database is not a valid Kankuru Database"), true);
                        ebox.ShowDialog();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionBox ebox = new ExceptionBox(ex, false);
                ebox.ShowDialog();
                return;
            }
            
            K_Configuration.ViderCache();

            ExceptionBox ebox1 = new ExceptionBox(new Exception("Configuration saved."), true);
            ebox1.ShowDialog();

            // With a main window open, only its server explorer reloads. Otherwise a new copy of
            // the executable starts and this process shuts down.
            if (MyContext.GetMainWindow() != null)
            {
                MyContext.GetMainWindow().ChargerServerExplorer();
            }
            else
            {
                System.Diagnostics.Process.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }
            Close();
        }

        /// <summary>
        /// Compares each database name on the server with _db, ignoring case, and opens and closes
        /// its own connection.
        /// </summary>
        private bool IsBaseExist(string _db)
        {
            bool _result = false;
            Microsoft.SqlServer.Management.Common.ServerConnection __conn = this.GetConn();
            __conn.Connect();
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(__conn);
            foreach (Microsoft.SqlServer.Management.Smo.Database __db in server.Databases)
            {
                if (__db.Name.Equals(_db, StringComparison.OrdinalIgnoreCase))
                {
                    _result = true;
                }
            }
            __conn.Disconnect();
            return _result;
        }

        /// <summary>
        /// Creates an empty database through SMO, then runs the schema script from K_Configuration
        /// inside it.
        /// </summary>
        private void CreerDatabase(string _dbName)
        {
            Microsoft.SqlServer.Management.Common.ServerConnection __conn = this.GetConn();
            __conn.Connect();
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(__conn);
            Microsoft.SqlServer.Management.Smo.Database db = new Microsoft.SqlServer.Management.Smo.Database();
            db.Name = _dbName;
            server.Databases.Add(db);
            db.Create();
            db.ExecuteWithResults(K_Configuration.GetKankuruSchema());
            __conn.Disconnect();

        }
        /// <summary>
        /// Returns true only when the database exists and contains a table named k_instances; a
        /// missing database or table gives false.
        /// </summary>
        private bool VerifierDatabase(string _dbName)
        {
            bool _result = false;
            Microsoft.SqlServer.Management.Common.ServerConnection __conn = this.GetConn();
            __conn.Connect();
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(__conn);
            if (server.Databases[_dbName] != null)
            {
                if (server.Databases[_dbName].Tables["k_instances"] != null)
                {
                    _result = true;
                }
            }
            __conn.Disconnect();
            return _result;
        }


        /// <summary>
        /// Builds a connection that is not yet open from the stored settings: auth mode "1" uses
        /// Windows login, and any other value uses the stored user and password. Callers open and
        /// close it themselves.
        /// </summary>
        private Microsoft.SqlServer.Management.Common.ServerConnection GetConn()
        {
            ConfigurationData __data = K_Configuration.GetRegistreConfig();
            Microsoft.SqlServer.Management.Common.ServerConnection __conn = new Microsoft.SqlServer.Management.Common.ServerConnection();
            __conn.ServerInstance = __data.Instance;
            if (__data.AuthMode == "1")
            {
                __conn.LoginSecure = true;
            }
            else
            {
                __conn.LoginSecure = false;
                __conn.Login = __data.Uid;
                __conn.Password = __data.Psw;
            }
            return __conn;
        }

    }
}
