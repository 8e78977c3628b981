/*
 * Keeps a history of queries, newest first, in a ListView where each row is a ListViewItem holding
 * a wrapping TextBlock. AjouterMessage builds those rows, and the clear, copy-all, Ctrl+C,
 * copy-to-editor and double-click handlers read the text back out of each row's TextBlock. Copying
 * into an editor goes through GetTextEditor, which looks in the document pane given by MyContext
 * for the selected SqlEditor2 tab and its TxtEditSql control. The query text is then added on a
 * new line at the end of that editor's text.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Layout;
using System.Linq;
using System.Windows.Media;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour SqlEditorHistory.xaml
    /// </summary>
    public partial class SqlEditorHistory : UserControl
    {
        public SqlEditorHistory()
        {
            InitializeComponent();
        }

        private void BuClearMessage_Click(object sender, RoutedEventArgs e)
        {
            listViewMessage.Items.Clear();
        }

        private void BuCopyMessage_Click(object sender, RoutedEventArgs e)
        {
            StringBuilder sb = new StringBuilder();

            // Only ListViewItem rows are copied, each followed by a newline, so the clipboard gets
            // the list in display order: newest entry first.
            foreach (var r in listViewMessage.Items)
            {
                ListViewItem item = r as ListViewItem;
                if (item != null)
                {
                    string content = (item.Content as TextBlock).Text + Environment.NewLine;
                    sb.Append(content);
                }
            }
            Clipboard.SetData(System.Windows.DataFormats.Text, sb.ToString());
        }

        /// <summary>
        /// Permet d'afficher un message dans la liste des messages des requete SQL
        /// </summary>
        /// <param name="_message"></param>
        public void AjouterMessage(string _message, SolidColorBrush _couleur)
        {
            ListViewItem item = new ListViewItem();
            TextBlock tbx = new TextBlock();
            // The width is read from the list once, when the row is created, so later changes to
            // the list's width don't rewrap existing rows.
            tbx.Width = listViewMessage.Width;
            tbx.TextWrapping = System.Windows.TextWrapping.Wrap;
            tbx.Text = _message;
            item.Content = tbx;

            // This is a reference comparison: only the shared Brushes.White instance makes the row
            // bold with no background; any other brush, even another white one, becomes the row
            // background.
            if (_couleur == Brushes.White)
            {
                item.FontWeight = FontWeights.Bold;
            }
            else
            {
                item.Background = _couleur;
            }

            // Inserting at index 0 keeps the newest entry on top, and ScrollIntoView brings it
            // into view.
            listViewMessage.Items.Insert(0, item);
            listViewMessage.ScrollIntoView(item);
        }


        private void BuCopyToEditor_Click(object sender, RoutedEventArgs e)
        {
            ListViewItem item = listViewMessage.SelectedItem as ListViewItem;
            // With no row selected, a modal ExceptionBox asks the user to pick a query and nothing
            // is copied.
            if (item == null)
            {
                ExceptionBox ExceptBox = new ExceptionBox(new Exception("You must select a query in the history"), true);
                ExceptBox.ShowDialog();
                return;
            }
            TextBlock tbx = item.Content as TextBlock;
            if (tbx == null)
            {
                return;
            }
            string content = tbx.Text;
            var textEditor = GetTextEditor();
            if (textEditor != null)
            {
                // Inserting at Text.Length appends. The leading newline keeps the query off the
                // last existing line; with an empty editor the result starts with a blank line.
                textEditor.Text = textEditor.Text.Insert(textEditor.Text.Length, Environment.NewLine + content);
            }
        }


        /// <summary>
        /// Here sender is the double-clicked row itself, and its text is appended to the active
        /// editor in the same way as the copy-to-editor button.
        /// </summary>
        protected void HandleDoubleClick(Object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = sender as ListViewItem;
            if (item == null)
            {
                return;
            }
            TextBlock tbx = item.Content as TextBlock;
            if (tbx == null)
            {
                return;
            }
            string content = tbx.Text;
            var textEditor = GetTextEditor();
            if (textEditor != null)
            {
                textEditor.Text = textEditor.Text.Insert(textEditor.Text.Length, Environment.NewLine + content);
            }
        }


        /// <summary>
        /// Returns null when there is no pane or no selected SqlEditor2 tab, and callers then do
        /// nothing. The loop doesn't stop early, so if several children report IsSelected, the last
        /// matching one wins.
        /// </summary>
        private ICSharpCode.AvalonEdit.TextEditor GetTextEditor()
        {
            ICSharpCode.AvalonEdit.TextEditor textEditor = null;
            LayoutDocumentPane dbContext = MyContext.GetDocumentPane();
            if (dbContext != null)
            {
                foreach (var content in dbContext.Children)
                {
                    if (content.IsSelected && content.Content is SqlEditor2)
                    {
                        textEditor = (ICSharpCode.AvalonEdit.TextEditor)(((SqlEditor2)content.Content).FindName("TxtEditSql"));
                    }
                }
            }
            return textEditor;
        }
        private void CtrlCCopyCmdExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Copies only the selected row's text, not the whole list.
            ListViewItem item = ((ListView)sender).SelectedItem as ListViewItem;
            if (item != null)
            {
                TextBlock tbx = item.Content as TextBlock;
                if (tbx != null)
                {
                    Clipboard.SetText(tbx.Text);
                }
            }
        }

        /// <summary>
        /// Always true, so Ctrl+C is taken by this list even with nothing selected; the Executed
        /// handler then copies nothing.
        /// </summary>
        private void CtrlCCopyCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
