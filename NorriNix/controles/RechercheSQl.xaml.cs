/*
 * A find-and-replace panel for the selected SQL editor document. GetTextEditor looks up the
 * AvalonEdit editor of the active SqlEditor2 tab on every action, so each click applies to
 * whichever tab is selected at that moment. Rechercher runs a case-insensitive search from
 * monIndexOf, wrapping to the start, then selects the match and scrolls to it; both replace
 * actions reuse it. The KeyUp handlers keep the find and replace tabs' search boxes in sync.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.RegularExpressions;
namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for RechercheSQL.xaml
    /// </summary>
    public partial class RechercheSQL : UserControl
    {
        /// <summary>
        /// The mode chooses which tab opens and which search box gets focus; both boxes start with
        /// the same text.
        /// </summary>
        public RechercheSQL(string aRechercher, ModeRecherche _mode)
        {
            InitializeComponent();
            TxtRecherche.Text = aRechercher;
            TxtRecherche2.Text = aRechercher;
            if (_mode == ModeRecherche.rechercher)
            {
                TxtRecherche.Focus();
                tabItem1.IsSelected = true;

            }
            else
            {
                TxtRecherche2.Focus();
                tabItem2.IsSelected = true;
            }


        }

        public enum ModeRecherche{ rechercher,remplacer}

        /// <summary>
        /// Position just past the last match; the next search starts here.
        /// </summary>
        private int monIndexOf = 0;
        private void buFindNext_Click(object sender, RoutedEventArgs e)
        {
            Rechercher();
        }


        private void BuReplace_Click(object sender, RoutedEventArgs e)
        {
            ICSharpCode.AvalonEdit.TextEditor te = GetTextEditor();

            if (te != null)
            {
                // Replaces only when the current selection equals the search text ignoring case,
                // e.g. selection "Select" with search "SELECT"; otherwise the click just finds the
                // next match.
                if (te.SelectedText.ToUpper() == TxtRecherche2.Text.ToUpper())
                {
                    te.SelectedText = TxtRemplace.Text;
                    Rechercher();
                    return;
                }
                else
                {
                    Rechercher();
                }
            }
        }


        private void BuReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            ICSharpCode.AvalonEdit.TextEditor te = GetTextEditor();

            if (te != null)
                te.Text = Regex.Replace(te.Text, Regex.Escape(TxtRecherche2.Text), TxtRemplace.Text.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }



        private void Rechercher()
        {
            ICSharpCode.AvalonEdit.TextEditor te = GetTextEditor();

            if (te != null)
            {
                // The text may have shrunk since the last search; resetting keeps the start index
                // inside the range IndexOf accepts.
                if (monIndexOf > te.Text.Length)
                    monIndexOf = 0;

                int index = te.Text.ToUpper().IndexOf(TxtRecherche.Text.ToUpper(), monIndexOf);
                // Wraps around: with text "abcabc" and search "bc", calls find 1 and then 4
                // (monIndexOf 6); the next call finds nothing from 6, resets to 0 and finds 1
                // again.
                if ((index == -1) && (monIndexOf != 0))
                {
                    monIndexOf = 0;
                    index = te.Text.ToUpper().IndexOf(TxtRecherche.Text.ToUpper(), monIndexOf);
                }

                if (index != -1)
                {
                    
                    int nbrowsSelect = TxtRecherche.Text.Length;
                    monIndexOf = index + nbrowsSelect;

                    te.Select(index, nbrowsSelect);
                    ScrollToSelect(ref te);
                }
            }
         
        }
        private void ScrollToSelect(ref ICSharpCode.AvalonEdit.TextEditor te)
        {
            // Counts the newlines from the start of the text to the end of the match, and scrolls
            // to that line number.
            int totalLines = Regex.Matches(te.Text.Substring(0, monIndexOf), "\n").Count;

            te.ScrollToLine(totalLines);
        }

        private ICSharpCode.AvalonEdit.TextEditor GetTextEditor()
        {
            ICSharpCode.AvalonEdit.TextEditor te = null;
            Xceed.Wpf.AvalonDock.Layout.LayoutDocumentPane DropDocumentPane = MyContext.GetDocumentPane();

            if (DropDocumentPane != null)
            {

                // If several children are selected, the last SqlEditor2 among them wins; with
                // none, null is returned and callers do nothing.
                foreach (Xceed.Wpf.AvalonDock.Layout.LayoutContent lc in DropDocumentPane.Children)
                    if (lc.IsSelected == true)
                        if (lc.Content is controles.SqlEditor2)
                            te = (ICSharpCode.AvalonEdit.TextEditor)((controles.SqlEditor2)lc.Content).FindName("TxtEditSql");

            }
            return te;

        }





        private void TxtRecherche2_KeyUp(object sender, KeyEventArgs e)
        {

            // Keeps the find tab's box equal to this one, because Rechercher searches with
            // TxtRecherche.
            TxtRecherche.Text = TxtRecherche2.Text;
        }

        private void TxtRecherche_KeyUp(object sender, KeyEventArgs e)
        {
            TxtRecherche2.Text = TxtRecherche.Text;
        }

     
    }


}
