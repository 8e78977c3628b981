/*
 * Shows the About window with the running assembly's version, and offers a button that closes it
 * and a link that asks the main window to load the component licences.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Reflection;
using System.ServiceModel;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// The version label is filled from the version of the executing assembly, prefixed with
        /// "Version ".
        /// </summary>
        public About()
        {
            InitializeComponent();

            //remplir les informations sur la version   
            labelVersion.Content = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void buClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void LienLicence_Click(object sender, RoutedEventArgs e)
        {
            // The licence view is loaded by the main window found through MyContext, and this
            // About window stays open.
            MyContext.GetMainWindow().ChargerComponentsLicence();
        }
    }
}
