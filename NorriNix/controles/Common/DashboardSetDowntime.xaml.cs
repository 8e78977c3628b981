/*
 * Lets the user choose a start and end time for one instance and passes them to
 * K_Dashboard_Downtime.SetDowntime. ShowDowntimePopup must run first: it stores the instance id
 * that BuSet_OnClick later reads, labels the popup with the server and instance names, and fills
 * in default times. The preset buttons rewrite both text fields from the current clock, and Set
 * parses them back and saves only when both parse.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;

namespace NorriNix.controles.Common
{
    public partial class DashboardSetDowntime : UserControl
    {
        /// <summary>
        /// This is zero until ShowDowntimePopup sets it, and preset clicks leave it unchanged, so
        /// Set always targets the instance the popup was last opened for.
        /// </summary>
        private int instanceId;

        public DashboardSetDowntime()
        {
            InitializeComponent();
        }

        public void ShowDowntimePopup(int instance)
        {
            instanceId = instance;
            var inst = new K_Instance(instanceId);
            var server = new K_Serveur(inst.K_serveur_id);
            LblServerInstance.Content = server.Name + "\\" + inst.Name;
            // The '/' in the format is replaced by the current culture's date separator, matching
            // what TryParse expects later. For example, opening at 09:30 gives a window from 09:30
            // to 11:30.
            TxtFrom.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            TxtTo.Text = DateTime.Now.AddHours(2).ToString("yyyy/MM/dd HH:mm:ss");
            modalPopupDowntime.ShowModalContent();
        }

        private void BuCloseDowntime_OnClick(object sender, RoutedEventArgs e)
        {
            modalPopupDowntime.HideModalContent();
        }

        private void Bu2H_OnClick(object sender, RoutedEventArgs e)
        {
            // Every preset resets From to the current time, discarding any start time the user
            // typed.
            TxtFrom.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            TxtTo.Text = DateTime.Now.AddHours(2).ToString("yyyy/MM/dd HH:mm:ss");
        }

        private void Bu12H_OnClick(object sender, RoutedEventArgs e)
        {
            TxtFrom.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            TxtTo.Text = DateTime.Now.AddHours(12).ToString("yyyy/MM/dd HH:mm:ss");
        }

        private void Bu1D_OnClick(object sender, RoutedEventArgs e)
        {
            TxtFrom.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            TxtTo.Text = DateTime.Now.AddDays(1).ToString("yyyy/MM/dd HH:mm:ss");
        }

        private void Bu3D_OnClick(object sender, RoutedEventArgs e)
        {
            TxtFrom.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            TxtTo.Text = DateTime.Now.AddDays(3).ToString("yyyy/MM/dd HH:mm:ss");
        }

        private void Bu1W_OnClick(object sender, RoutedEventArgs e)
        {
            TxtFrom.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            TxtTo.Text = DateTime.Now.AddDays(7).ToString("yyyy/MM/dd HH:mm:ss");
        }

        private void Bu1M_OnClick(object sender, RoutedEventArgs e)
        {
            TxtFrom.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            // AddMonths keeps the day number but clamps it to the target month's length, so Jan 31
            // becomes Feb 28 or 29.
            TxtTo.Text = DateTime.Now.AddMonths(1).ToString("yyyy/MM/dd HH:mm:ss");
        }

        private void BuSet_OnClick(object sender, RoutedEventArgs e)
        {
            // DateTime.TryParse reads the current culture and rejects text it cannot read, so an
            // edited field that fails to parse stops the save and leaves the popup open.
            DateTime dtFrom, dtTo;
            if (!DateTime.TryParse(TxtFrom.Text, out dtFrom) || !DateTime.TryParse(TxtTo.Text, out dtTo))
                return;
            K_Dashboard_Downtime.SetDowntime(instanceId, dtFrom, dtTo);
            modalPopupDowntime.HideModalContent();
        }
    }
}
