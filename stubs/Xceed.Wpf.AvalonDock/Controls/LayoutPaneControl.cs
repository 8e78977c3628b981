// Stand-in for the Xceed.Wpf.AvalonDock library (see README): own code written from the program's calls.
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock.Controls
{
    /// <summary>
    /// Shows the contents of one pane as tabs and follows the pane's collection. A tab header
    /// shows IconSource and Title (plus a close button for a document), its body the Content;
    /// the tab's selection and the content's IsSelected follow each other.
    /// An anchorable pane puts its tabs at the bottom and hides itself while it is empty.
    /// </summary>
    public class LayoutPaneControl : TabControl
    {
        private readonly DockingManager manager;
        private readonly IList contents;
        private readonly bool documents;

        public LayoutPaneControl(DockingManager manager, IList contents, bool documents)
        {
            this.manager = manager;
            this.contents = contents;
            this.documents = documents;
            if (!documents)
            {
                TabStripPlacement = Dock.Bottom;
            }
            ((INotifyCollectionChanged)contents).CollectionChanged += OnContentsChanged;
            OnContentsChanged(contents, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnContentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            bool reset = e.Action == NotifyCollectionChangedAction.Reset;
            var removed = Items.Cast<TabItem>().Where(t => reset || (e.OldItems != null && e.OldItems.Contains(t.Tag))).ToList();
            foreach (var tab in removed)
            {
                Items.Remove(tab);
                // Frees the content, which may be shown again elsewhere.
                BindingOperations.ClearAllBindings(tab);
                tab.Content = null;
            }

            var added = reset ? contents : e.NewItems;
            int index = reset ? 0 : e.NewStartingIndex;
            if (added != null)
            {
                foreach (LayoutContent content in added)
                {
                    Items.Insert(index++, CreateTab(content));
                }
            }

            if (!documents)
            {
                Visibility = contents.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private TabItem CreateTab(LayoutContent content)
        {
            var icon = new Image { Height = 16, Margin = new Thickness(0, 0, 4, 0) };
            icon.SetBinding(Image.SourceProperty, new Binding("IconSource") { Source = content });
            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = content });
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(icon);
            header.Children.Add(title);

            var document = content as LayoutDocument;
            if (document != null)
            {
                var close = new Button { Content = "x", ToolTip = "Close", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(3, 0, 3, 0) };
                close.Click += (s, e) => manager.CloseDocument(document, contents);
                header.Children.Add(close);
            }

            var tab = new TabItem { Header = header, Tag = content };
            tab.SetBinding(ContentControl.ContentProperty, new Binding("Content") { Source = content });
            tab.SetBinding(TabItem.IsSelectedProperty, new Binding("IsSelected") { Source = content, Mode = BindingMode.TwoWay });
            return tab;
        }
    }
}
