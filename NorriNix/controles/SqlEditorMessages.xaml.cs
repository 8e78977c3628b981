/*
 * Shows the messages from running SQL queries, newest first, with one ListViewItem per message
 * wrapping a TextBlock. AjouterMessage adds rows, and the clear, copy-all and Ctrl+C handlers read
 * the text back from those TextBlocks. Unlike the history list, nothing here sends text to an
 * editor.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Layout;
using System.Windows.Media;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour SqlEditorMessages.xaml
    /// </summary>
    public partial class SqlEditorMessages : UserControl
    {
        public SqlEditorMessages()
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

            // Each ListViewItem's text is copied followed by a newline, in display order, so the
            // newest message comes first.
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
            tbx.Width = listViewMessage.Width;
            tbx.TextWrapping = System.Windows.TextWrapping.Wrap;
            tbx.Text = _message;
            item.Content = tbx;
            // Empty messages keep the default background, which makes them plain spacer rows; any
            // other text takes the given brush, whatever its colour.
            if (_message != string.Empty)
            {
                item.Background = _couleur;
            }

            listViewMessage.Items.Insert(0, item);
            listViewMessage.ScrollIntoView(item);
        }

        /// <summary>
        /// Copies only the text of the selected message.
        /// </summary>
        private void CtrlCCopyCmdExecuted(object sender, ExecutedRoutedEventArgs e)
        {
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
        /// Always true, so Ctrl+C stays enabled even with no selection; Executed then copies
        /// nothing.
        /// </summary>
        private void CtrlCCopyCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        
    }
}
