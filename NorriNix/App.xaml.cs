/*
 * Sets up the WPF application. At startup it routes unhandled dispatcher exceptions to a handler
 * that logs them and shows an ExceptionBox, then rebuilds the application resources from the theme
 * named in configuration. LoadTheme adds Loader.xaml and then a fixed list of per-control
 * dictionaries from that theme's folder, each one through AddRessourceDictionary.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using KankuruLL;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Application.Current.DispatcherUnhandledException += AppDispatcherUnhandledException;

            //chargement du theme
            LoadTheme();
            // base.OnStartup raises the Startup event, so its handlers already see the merged
            // theme resources.
            base.OnStartup(e);
        }

        void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            ToolBox.LogErreur(e);

            Action b = () =>
            {
                // Create and show he exception box.
                ExceptionBox ebox = new ExceptionBox(e, false);
                ebox.ShowDialog();
            };

            // The dialog is queued rather than shown here, so the handler returns first and the
            // box opens in a later dispatcher pass.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, b);
        }
        private void AppDispatcherUnhandledException(object sender,
                                                      DispatcherUnhandledExceptionEventArgs e)
        {
            if (e != null && e.Exception != null)
            {
                ToolBox.LogErreur(e.Exception);
                Action b = () =>
                {
                    // Create and show he exception box.
                    ExceptionBox ebox = new ExceptionBox(e.Exception, false);
                    ebox.ShowDialog();
                };

                // Queued for the same reason as in MyHandler: the handler finishes before the
                // modal ExceptionBox opens.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, b);
            }
            // Marking the exception handled stops WPF from ending the application after it.
            e.Handled = true;
        }

        public void LoadTheme()
        {
            ConfigurationData configData = K_Configuration.GetRegistreConfig();

            // Clearing first means a later call replaces the current theme instead of stacking a
            // second copy of every dictionary.
            Resources.MergedDictionaries.Clear();
            AddRessourceDictionary("Loader.xaml");
            // An empty theme name falls back to origine, e.g. Theme "" loads
            // Themes/origine/Window.xaml.
            if (string.IsNullOrEmpty(configData.Theme)) { configData.Theme = "origine"; }
            // A dictionary merged later wins when two define the same key, so the theme files
            // override Loader.xaml, and Window.xaml, added last, overrides the others.
            AddRessourceDictionary($@"Themes/{configData.Theme}/AvalonDock.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/Bouton.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/CheckBox.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/ComboBox.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/Datagrid.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/Expander.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/GroupBox.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/Label.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/Ribbon.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/StatusBar.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/TextBox.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/TLV.xaml");
            AddRessourceDictionary($@"Themes/{configData.Theme}/Window.xaml");

        }
        private void AddRessourceDictionary(string source)
        {
            ResourceDictionary rd = LoadComponent(new Uri(source, UriKind.Relative)) as ResourceDictionary;
            Resources.MergedDictionaries.Add(rd);

        }

    }
}
