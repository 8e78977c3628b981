/*
 * Shows a news page in an embedded WPF WebBrowser and keeps script errors on that page from
 * popping up dialogs. Url must be set before ChargerNews navigates to it, and on each navigation
 * the browser's COM object is switched to silent mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour Kankuru_News.xaml
    /// </summary>
    public partial class Kankuru_News : UserControl
    {

        private string _url;
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        public Kankuru_News()
        {
            InitializeComponent();
        }

        public void ChargerNews()
        {
            string Url1 = _url;
            // Navigates to whatever _url holds at call time.
            MyWebBrowser.Navigate(Url1);
            return;

        }

        protected void wb_Navigating(Object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            WebBrowser wb = sender as WebBrowser;
            // Silent mode is reapplied on every navigation; SuppressScriptErrors simply returns
            // while the COM object isn't available.
            SuppressScriptErrors(wb, true);
        }
        private void SuppressScriptErrors(WebBrowser wb, bool Hide)
        {
            // Reaches the non-public field that holds the control's COM browser object by
            // reflection; if the field isn't found the method does nothing.
            System.Reflection.FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return;

            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null) return;

            // Sets the COM object's Silent property through late binding; true suppresses script
            // error dialogs.
            objComWebBrowser.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });

            return;
        }

    }
}
