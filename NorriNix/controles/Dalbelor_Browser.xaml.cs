/*
 * Loads a release news feed on a background thread and shows its items in a combo box. The
 * constructor starts the load, and the worker reads the feed into a field. It then marshals back
 * to the UI thread through the Dispatcher to bind the items, select the first one and hide the
 * busy animation. On any failure it shows an error text and points a hyperlink at the news page
 * instead. Clicking that hyperlink opens its address outside the app.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

using KankuruLL;
using System.Reflection;
using System.Windows.Threading;
using System.IO;
using System.Threading;

using System.ServiceModel.Syndication;
using System.Xml;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for Dalbelor_Browser.xaml
    /// </summary>
    public partial class Dalbelor_Browser : UserControl
    {
        private string _contentId = string.Empty;
        private IEnumerable<SyndicationItem> listItem;

        public Dalbelor_Browser(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            // Loading starts during construction, after InitializeComponent, so the busy animation
            // and combo box already exist.
            ChargerNews();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        public void ChargerNews()
        {
            busyAnimation.Visibility = Visibility.Visible;

            Thread chargerNews = new Thread(new ThreadStart(AsyncChargerNews));
            KankuruHelper.RegisterThread(chargerNews, _contentId);
            chargerNews.Start();
        }

        private void AsyncChargerNews()
        {
            try
            {
                using (XmlReader reader = XmlReader.Create("http://www.release-feed.example/category/release/feed/"))
                {
                    SyndicationFeed feed = SyndicationFeed.Load(reader);
                    // The field is written on the worker thread and read only inside the
                    // dispatched action queued after this assignment.
                    listItem = feed.Items;
                }

                // Controls belong to the UI thread, so they are updated through
                // Dispatcher.BeginInvoke rather than from the worker.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    comboFeedItems.ItemsSource = listItem;
                    // An empty feed leaves the selection unset, since index 0 would not exist.
                    if (comboFeedItems.Items.Count > 0)
                    {
                        comboFeedItems.SelectedIndex = 0;
                    }

                    busyAnimation.Visibility = Visibility.Collapsed;
                }));
            }
            catch (Exception)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    TxtError.Visibility = Visibility.Visible;
                    HLBrowser.NavigateUri = new Uri("http://www.release-feed.example/news/");
                    busyAnimation.Visibility = Visibility.Collapsed;
                }));
            }
        }

        private void frmContents_Navigated(object sender, NavigationEventArgs e)
        {
            var navigationService = frmContents.NavigationService;
            // Reflection reaches the frame's ActiveX browser through private fields; setting
            // Silent to true stops it from showing dialog boxes such as script errors.
            var fieldInfo = navigationService.GetType().GetField("_webBrowser", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            dynamic webBrowser = fieldInfo.GetValue(navigationService);
            dynamic axIWebBrowser2 = webBrowser.GetType().GetField("_axIWebBrowser2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(webBrowser);
            axIWebBrowser2.Silent = true;
        }

        private void HLBrowser_Click(object sender, RoutedEventArgs e)
        {
            var link = sender as Hyperlink;
            if (link.NavigateUri != null)
            {
                // Process.Start hands the address to the shell, which opens it in the default
                // browser.
                System.Diagnostics.Process.Start(link.NavigateUri.ToString());
            }
        }


    }
}
