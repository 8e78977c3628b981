/*
 * Shows a licence text and records the user's answer. Accept writes a value under the current
 * user's registry, opens the First window and closes this one. Refuse only closes. If the registry
 * write fails, the error is shown in an ExceptionBox and this window stays open, so the user can
 * try again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for AccepterLicence.xaml
    /// </summary>
    public partial class AccepterLicence : Window
    {
        public AccepterLicence()
        {
            InitializeComponent();
            // The licence text is built in code, with Environment.NewLine twice between paragraphs
            // so that each paragraph is separated by a blank line.
            textBox1.Text = "Kankuru is a web application developed by Alex Durand. It is provided for free." + System.Environment.NewLine + System.Environment.NewLine + "The software and its source code are subject to copyright protection and international conventions. Any reproduction of the software or the attached datas, by any mean, is strictly prohibited. " + System.Environment.NewLine + System.Environment.NewLine + "The application's developer accepts no responsibility for the damages that the user might encounter while using Kankuru (such as the loss of the datas). " + System.Environment.NewLine + System.Environment.NewLine + "By clicking the 'Accept' button, you accept the terms of the licence and the condition of not prosecuting the developer for compensation." + System.Environment.NewLine + System.Environment.NewLine + "In case of any problems regarding the functioning of Kankuru, its installation or demands on evolution, please contact me via the website contact's form http://www.product-site.example" + System.Environment.NewLine + System.Environment.NewLine + "These conditions might be updated for a new version of Kankuru.";
        }

        private void buAccepter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateSubKey opens the key when it already exists, so accepting a second time
                // overwrites the same value instead of failing.
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey("Software\\Kankuru");                    
                regKey.SetValue("acceptee", "2");

                //Instancier la fenetre d'accueil
                First fen = new First();
                // The First window is shown before this one closes, so a window is open at every
                // step of the switch.
                fen.Show();
                //Fermer la fenetre actuelle
                this.Close();
            }
            catch (Exception _ex)
            {
                ExceptionBox eb = new ExceptionBox(_ex, false);
                eb.ShowDialog();
            }
        }

        private void buRefuser_Click(object sender, RoutedEventArgs e)
        {
            // Refusing closes the window without writing anything to the registry.
            this.Close();
        }
    }
}
