/*
 * Help window that tells the user which folder under their Personal folder is scanned for .sql
 * files to build custom query buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for CustomQueryHelp.xaml
    /// </summary>
    public partial class CustomQueryHelp : Window
    {
        public CustomQueryHelp()
        {
            InitializeComponent();
            // The path is built at runtime, so the text shows the real location for the current
            // user.
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                 , @"DalbelorCustomQueries");

            LblHelp1.Text = "For each .sql files in the folder '" + folder + "' a button will be added in this menu.";

        }

        private void buClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
