/*
 * Runs the startup splash window: the constructor picks a seasonal splash image, and once the
 * window has loaded a worker thread walks through the startup checks in order. The checks are
 * licence acceptance, connection string, database reachability, a once-a-day update check and
 * database schema migration. Any label, dialog or window work is queued to the UI thread through
 * the Dispatcher. A failed check opens a dialog, closes the splash and ends the sequence early.
 * When every check passes, the main window is built, shown, and the splash closes. The field
 * majLancee is set during the update check and tells the worker whether to stop.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace NorriNix
{
    /// <summary>
    /// Logique d'interaction pour First.xaml
    /// </summary>
    public partial class First : Window
    {
        /// <summary>
        /// Set to true by VerifierVersion once the external updater has been started; AsyncGetInfo
        /// reads it right after that call, on the same worker thread, and stops if it is true.
        /// </summary>
        private bool majLancee = false;

        /// <summary>
        /// Starts with the default splash image from the XAML and may swap it for a seasonal one,
        /// based only on the local clock at construction time.
        /// </summary>
        public First()
        {
            InitializeComponent();

            // splashscreen
            // christmas
            DateTime d1 = new DateTime(DateTime.Now.Year, 12, 08);
            DateTime d2 = new DateTime(DateTime.Now.Year, 12, 31);
            // Each bound is midnight, so the image shows from the first day through the day before
            // d2; on the d2 day itself Now is past midnight and no longer less than d2. Each later
            // matching block overwrites image1.Source, so if two windows overlapped, the last
            // block would win.
            if (DateTime.Now > d1 && DateTime.Now < d2)
            {
                // The pack URI loads an image compiled as a resource into the NorriNix assembly;
                // if the resource is missing, construction of the splash fails here.
                image1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/NorriNix;component/Resources/kankurusplashChristmas.png"));
            }

            // valentin
            d1 = new DateTime(DateTime.Now.Year, 02, 12);
            d2 = new DateTime(DateTime.Now.Year, 02, 15);
            if (DateTime.Now > d1 && DateTime.Now < d2)
            {
                image1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/NorriNix;component/Resources/kankurusplashValentin.png"));
            }

            // world cup !
            d1 = new DateTime(2018, 06, 14);
            d2 = new DateTime(2018, 07, 16);
            // This window uses a fixed year rather than DateTime.Now.Year, so it can match only in
            // that one year.
            if (DateTime.Now > d1 && DateTime.Now < d2)
            {
                image1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/NorriNix;component/Resources/kankurusplashWorldCup.png"));
            }

        }


        /// <summary>
        /// The startup checks block on the registry, the database and the network, so they run on a
        /// separate thread to keep the splash window responsive. A new Thread is a foreground
        /// thread by default, so the process keeps running until it finishes.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Threading.Thread t = new System.Threading.Thread(AsyncGetInfo);
            t.Start();
        }


        /// <summary>
        /// Runs on the worker thread started by Window_Loaded, so any UI work is wrapped in
        /// Dispatcher.BeginInvoke. Each failing step queues a dialog plus a close of this window,
        /// sets Continue to false and returns. Later steps therefore run only after every earlier
        /// one has passed. Steps without a dialog (update check, schema migration) never stop the
        /// sequence except through majLancee.
        /// </summary>
        private void AsyncGetInfo()
        {
            bool Continue = true;
            bool licence = false;

            // BeginInvoke only queues the update and returns at once; the label changes whenever
            // the UI thread gets to it, and the worker does not wait for it.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                LblMessage1.Content = "NEXT 5KM";
                LblMessage2.Content = "Checking Kankuru's licence...";

            }));
            // The short pause gives the UI thread a chance to process the queued label update
            // before the worker starts blocking registry and database calls.
            System.Threading.Thread.Sleep(50);

            // Vérifie si l'on a accepté les conditions et l'utilisation de ce soft
            Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Kankuru", true);
            // A missing Software\Kankuru key leaves licence false, which sends the user to the
            // licence dialog, the same result as a missing or unparsable value.
            if (registryKey != null)
            {
                object key = registryKey.GetValue("acceptee");
                if (key != null)
                {
                    // Boolean.TryParse only accepts "True" or "False" (any case, with surrounding
                    // spaces). Replacing "2" lets a stored "2" count as accepted: "2" becomes
                    // "True" and parses to true. Any other text leaves licence false.
                    Boolean.TryParse(key.ToString().Replace("2", "True"), out licence);
                }
            }
            if (!licence)
            {
                Continue = false;

                // ShowDialog blocks the UI thread until the licence dialog closes; the splash is
                // closed afterwards whatever the user chose, and the worker has already returned.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    AccepterLicence c = new AccepterLicence();
                    c.ShowDialog();
                    base.Close();
                }));
            }


            if (!Continue)
            {
                return;
            }

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                LblMessage1.Content = "NEXT 4KM";
                LblMessage2.Content = "Checking Kankuru's configuration...";

            }));
            
            bool first = false; // premier démarrage

            // Vérifie si la chaine de connexion a déjà été configurée
            if (KankuruLL.K_Configuration.ConnectionString() == "")
            {
                // An empty connection string means the database cannot be reached at all, so the
                // user is sent to the Configuration dialog and startup stops here; the main window
                // is not opened.
                Continue = false;

                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    if (first)
                    {
                        System.Windows.MessageBox.Show("Welcome ! On first start, you must configure the Kankuru database.");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Unable to find Kankuru Database. Please check the config.");
                    }
                    Configuration c = new Configuration();
                    c.ShowDialog();
                    base.Close();
                }));
            }

            if (!Continue)
            {
                return;
            }

            // teste la connexion de la base Kankuru
            string msg = string.Empty;
            // Checks that the configured database actually answers. msg is filled by the test, but
            // only the boolean result decides the path; a false result opens the same
            // Configuration dialog as a missing connection string.
            if (KankuruLL.K_Configuration.TesterBaseKankuru(out msg) == false)
            {
                Continue = false;

                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    if (first)
                    {
                        System.Windows.MessageBox.Show("Welcome ! On first start, you must configure the Kankuru database.");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Unable to find Kankuru Database. Please check the config.");
                    }
                    Configuration c = new Configuration();
                    c.ShowDialog();
                    base.Close();
                }));
            }

            if (!Continue)
            {
                return;
            }

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                LblMessage1.Content = "NEXT 3KM";
                LblMessage2.Content = "Checking Kankuru's version...";

            }));
            // Recherche la date de dernière mise à jour
            registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Kankuru", true);
            // The key is reopened with write access; it is known to exist here, since the licence
            // value read from it has already passed.
            if (registryKey != null)
            {
                object key = registryKey.GetValue("maj");
                // Starting from DateTime.MinValue means a missing or unparsable "maj" value can
                // never equal today, so the update check runs.
                var maj = DateTime.MinValue;
                if (key != null)
                {
                    DateTime.TryParse(key.ToString(), out maj);
                }

                // L'option de mise à jour auto est activée ?
                object key2 = registryKey.GetValue("UpdateAuto");
                // Only the exact string "0" turns the check off; a missing value, "1" or any other
                // text keeps it on.
                var activeMajAuto = "1"; // activée par défaut
                if (key2 != null)
                {
                    activeMajAuto = key2.ToString();
                }

                // Si l'on a pas déjà vérifié aujourd'hui...
                bool checkUpdate = true;
                // Example: if "maj" holds a time from earlier today, maj.Date equals today and no
                // check is made; a value from yesterday or a missing value lets it run.
                if (maj.Date == System.DateTime.Today.Date)
                {
                    checkUpdate = false;
                }

                if (activeMajAuto == "0") // ... et si l'utilisateur n'a pas désactivé la maj auto...
                {
                    checkUpdate = false;
                }

                if (checkUpdate)
                {
                    // ... on y va !
                    try
                    {
                        // The timestamp is written before the check itself, so a failed or
                        // unreachable check still counts as done for today and is not retried
                        // until tomorrow. CreateSubKey opens the key or creates it, and any
                        // registry error is ignored so startup continues.
                        registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Kankuru");
                        registryKey.SetValue("maj", System.DateTime.Now.ToString());
                    }
                    catch (Exception)
                    {
                    }
                    // Runs synchronously on this background thread. When an update is found, the
                    // updater is started and a close of this window is queued, and this method
                    // stops before the database and GUI steps.
                    VerifierVersion();
                    if (majLancee)
                    {
                        return;
                    }
                }
            }
            
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                LblMessage1.Content = "NEXT 2KM";
                LblMessage2.Content = "Checking Kankuru's database version...";

            }));
            
            // vérification de la version de la base de données Kankuru
            string b = KankuruLL.K_Configuration.GetVersion();
            // The database stores the version string it was last migrated to; any difference from
            // this assembly's version, in either direction, triggers MiseAJourBDDVersion.
            if (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() != b)
            {
                // The migrations run here, on the worker thread, before the GUI loads;
                // MiseAJourBDDVersion catches its own errors, so startup continues to the main
                // window even if a migration fails.
                MiseAJourBDDVersion(b, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
            
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                LblMessage1.Content = "NEXT 1KM";
                LblMessage2.Content = "Loading Kankuru's GUI...";

            }));
            System.Threading.Thread.Sleep(50);

            // charge la vue de l'explorer
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // The main window is created inside the dispatcher callback because WPF windows
                // must be built on the UI thread.
                MainWindow m = new MainWindow();

                // Each load step has its own try, so a failure in the server explorer, news page
                // or dashboard shows a message but does not stop the other steps or the opening of
                // the main window.
                try
                {
                    m.ChargerServerExplorer();
                }
                catch (Exception ex)
                {
                    string inner = string.Empty;
                    // The inner exception message is added on its own line when present, since the
                    // outer message alone may not say what failed.
                    if (ex.InnerException != null && ex.InnerException.Message != null)
                    {
                        inner = Environment.NewLine + ex.InnerException.Message;
                    }
                    System.Windows.MessageBox.Show("Unable to load Server Explorer." + Environment.NewLine + ex.Message + inner);
                }

                // Charge la page "news" du site kankuru
                try
                {
                    m.ChargerNews();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Unable to load Kankuru Website." + Environment.NewLine + ex.Message);
                }

                try
                {
                    // Reading the auto-start setting is inside the try, so an error while reading
                    // it is reported the same way as a dashboard load failure.
                    if (KankuruLL.K_Configuration.IsAutoStartDashboard())
                    {
                        m.ChargerAutoDashboard();
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Unable to load Dashboard." + Environment.NewLine + ex.Message);
                }

                // The main window is shown before the splash closes, so at least one window stays
                // open; with WPF's default shutdown mode, closing the last open window would end
                // the application.
                m.Show();
                base.Close();

            }));
        }


        /// <summary>
        /// Asks a web service for the current published version. If it differs from this assembly's
        /// version and the call reported no error text, it starts the updater, sets majLancee and
        /// queues a close of the splash. Any exception only queues an error message, leaving
        /// majLancee false so startup goes on.
        /// </summary>
        private void VerifierVersion()
        {
            try
            {
                string msg = string.Empty;
                string v = KankuruWeb.CheckVersion.GetVersion(out msg);
                // A non-empty msg means the version lookup reported a problem, so no update is
                // started even if v differs from this assembly's version.
                if (msg == string.Empty && v != System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString())
                {
                    var psInfo = new System.Diagnostics.ProcessStartInfo();
                    psInfo.FileName = "KankuruGUpdater.exe";
                    // The new version string is passed as the updater's only command-line
                    // argument.
                    psInfo.Arguments = v;
                    System.Diagnostics.Process.Start(psInfo);
                    // The flag is set after Process.Start returns, so if starting the updater
                    // throws, the catch runs, majLancee stays false and startup continues.
                    majLancee = true;

                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        base.Close();
                    }));
                }
            }
            catch (Exception ex)
            {
                // ex is captured by the lambda, and the message box is shown on the UI thread
                // because this method runs on the worker thread.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                        {
                            System.Windows.MessageBox.Show("Unable to check automatic updates !" + Environment.NewLine + ex.Message.ToString());
                        }));
            }
        }

        /// <summary>
        /// Upgrades the database schema by running the ExecuteMAJ steps that follow versionDB,
        /// oldest first, up to ExecuteMAJ_1_4_10_0. Only the listed exact version strings match, so
        /// any other value runs nothing. If one step throws, the remaining steps are skipped and
        /// the message is shown directly from the calling thread.
        /// </summary>
        private void MiseAJourBDDVersion(string versionDB, string versionApp)
        {
            try
            {
                if (versionDB == "0.7.3.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_0_0_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_2_1_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_2_8_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_3_6_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_0_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_1_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_2_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_3_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.0.0.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_2_1_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_2_8_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_3_6_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_0_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_1_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_2_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_3_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.2.1.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_2_8_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_3_6_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_0_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_1_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_2_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_3_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.2.8.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_3_6_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_0_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_1_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_2_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_3_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.3.6.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_0_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_1_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_2_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_3_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.4.0.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_1_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_2_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_3_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.4.1.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_2_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_3_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.4.2.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_3_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.4.3.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_4_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.4.4.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_5_0();
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }

                if (versionDB == "1.4.5.0")
                {
                    KankuruLL.K_Configuration.ExecuteMAJ_1_4_10_0();
                }
            }
            catch (Exception ex)
            {
                // After a failure the stored database version is whatever the last completed step
                // left behind.
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

    }
}
