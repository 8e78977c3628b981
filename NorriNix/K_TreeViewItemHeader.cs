/*
 * Builds horizontal StackPanel headers: a leading icon or coloured square, the given text, and a
 * small red Label carrying extra info. Each call returns a new panel, so a caller needs one call
 * for each header it shows.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NorriNix
{
    static class K_TreeViewItemHeader
    {
        /// <summary>
        /// Places the bitmap before the text; its 4-unit right margin separates it from the text,
        /// and vertical centring keeps both on one line.
        /// </summary>
        public static StackPanel Creer(String _texte, BitmapSource _cheminIcone, String _infoComp)
        {
            StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal };
            Image img = new Image();
            img.Source = _cheminIcone;
            img.VerticalAlignment = VerticalAlignment.Center;
            img.Margin = new Thickness(0, 0, 4, 0);
            sp.Children.Add(img);
            TextBlock tb = new TextBlock();
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Text = _texte;
            sp.Children.Add(tb);

            // The info label is added even when _infoComp is null or empty, so the header always
            // ends with this label.
            var infoComp = new Label();
            infoComp.Content = _infoComp;
            infoComp.FontSize = 10;
            infoComp.Foreground = Brushes.Red;
            sp.Children.Add(infoComp);

            
            return sp;
        }

        /// <summary>
        /// Draws a 10x10 square filled with _couleur where the other overload puts an icon; the
        /// two-space TextBlock that follows acts as the gap the image margin gives there.
        /// </summary>
        public static StackPanel Creer(String _texte, Brush _couleur, String _infoComp)
        {
            StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal };

            Rectangle rect = new Rectangle();
            rect.StrokeThickness = 6;
            rect.Fill = _couleur;
            rect.Width = 10;
            rect.Height = 10;
            sp.Children.Add(rect);          

            TextBlock tb2 = new TextBlock();
            tb2.VerticalAlignment = VerticalAlignment.Center;
            tb2.Text = "  ";
            sp.Children.Add(tb2);

            TextBlock tb = new TextBlock();
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.Text = _texte;
            sp.Children.Add(tb);

            var infoComp = new Label();
            infoComp.Content = _infoComp;
            infoComp.FontSize = 10;
            infoComp.Foreground = Brushes.Red;
            sp.Children.Add(infoComp);
                        
            return sp;
        }
    }
}
