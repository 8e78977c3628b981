using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorriNix.controles
{
    /// <summary>
    /// Contenu affiché par-dessus l'écran, sur un fond grisé qui bloque les clics, entre
    /// ShowModalContent et HideModalContent.
    /// </summary>
    public class ModalPopup : UserControl
    {
        public ModalPopup()
        {
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0x80, 0x80, 0x80));
        }

        public void ShowModalContent()
        {
            Visibility = Visibility.Visible;
        }

        public void HideModalContent()
        {
            Visibility = Visibility.Collapsed;
        }
    }
}
