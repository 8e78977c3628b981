/*
 * Shows a modal popup with two data grids, each refilled from a K_Dashboard_Downtime query every
 * time the popup opens. The close button only hides the popup.
 */
using KankuruLL;
using System.Windows;
using System.Windows.Controls;


namespace NorriNix.controles.Common
{
    public partial class DashboardDisplayDowntime : UserControl
    {
        public DashboardDisplayDowntime()
        {
            InitializeComponent();
        }

        public void ShowDowntimePopup()
        {
            // The grids are reloaded before showing, so reopening the popup displays current data
            // rather than what was loaded last time.
            KDataGridActiveDowntime.dt = K_Dashboard_Downtime.GetActiveDowntimeInfo();
            KDataGridDowntime.dt = K_Dashboard_Downtime.GetMostRecentDowntimeInfo();
            modalPopupDowntime.ShowModalContent();
        }

        private void BuCloseDowntime_OnClick(object sender, RoutedEventArgs e)
        {
            modalPopupDowntime.HideModalContent();
        }
    }
}
