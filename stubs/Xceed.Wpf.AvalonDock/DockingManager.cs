// Stand-in for the Xceed.Wpf.AvalonDock library (see README): own code written from the program's calls.
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Controls")]

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>
    /// Shows its Layout: a LayoutPanel puts its children side by side (or one above the other),
    /// each pane is a LayoutPaneControl. Anchorable panes keep a fixed size and the document pane
    /// takes the rest of the room.
    /// </summary>
    [ContentProperty("Layout")]
    public class DockingManager : Control
    {
        private LayoutRoot layout;
        private FrameworkElement view;

        /// <summary>
        /// Raised before a document is closed by its tab's close button; Cancel keeps it open.
        /// </summary>
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>
        /// Layout is a plain property here, while in AvalonDock it is a dependency property, so it
        /// cannot be the target of a binding; the view is built only when Layout is set, and panels
        /// or panes added to the tree afterwards are not shown.
        /// </summary>
        public LayoutRoot Layout
        {
            get { return layout; }
            set
            {
                if (view != null)
                {
                    RemoveVisualChild(view);
                    RemoveLogicalChild(view);
                }
                layout = value;
                view = layout != null && layout.RootPanel != null ? Build(layout.RootPanel) : null;
                if (view != null)
                {
                    AddLogicalChild(view);
                    AddVisualChild(view);
                }
                InvalidateMeasure();
            }
        }

        protected override int VisualChildrenCount
        {
            get { return view == null ? 0 : 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return view;
        }

        protected override IEnumerator LogicalChildren
        {
            get { return (view == null ? new object[0] : new object[] { view }).GetEnumerator(); }
        }

        /// <summary>
        /// Raises DocumentClosing and, unless a handler cancels, takes the document out of its pane.
        /// </summary>
        internal void CloseDocument(LayoutDocument document, IList paneContents)
        {
            var e = new DocumentClosingEventArgs(document);
            if (DocumentClosing != null)
            {
                DocumentClosing(this, e);
            }
            if (!e.Cancel)
            {
                paneContents.Remove(document);
            }
        }

        private FrameworkElement Build(ILayoutPanelElement element)
        {
            var documentPane = element as LayoutDocumentPane;
            if (documentPane != null)
            {
                return new LayoutPaneControl(this, documentPane.Children, true);
            }
            var anchorablePane = element as LayoutAnchorablePane;
            if (anchorablePane != null)
            {
                return new LayoutPaneControl(this, anchorablePane.Children, false);
            }

            var panel = (LayoutPanel)element;
            var grid = new Grid();
            foreach (var child in panel.Children)
            {
                var childView = Build(child);
                bool fixedSize = child is LayoutAnchorablePane;
                var size = fixedSize ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
                if (panel.Orientation == Orientation.Horizontal)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
                    Grid.SetColumn(childView, grid.Children.Count);
                    if (fixedSize)
                    {
                        // Anchorable panes get a fixed 250 pixels of width (200 of height in a
                        // vertical panel) and no splitter, whereas AvalonDock lets the user resize
                        // panes by dragging.
                        childView.Width = 250;
                    }
                }
                else
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = size });
                    Grid.SetRow(childView, grid.Children.Count);
                    if (fixedSize)
                    {
                        childView.Height = 200;
                    }
                }
                grid.Children.Add(childView);
            }
            return grid;
        }
    }

    public class DocumentClosingEventArgs : CancelEventArgs
    {
        public DocumentClosingEventArgs(LayoutDocument document)
        {
            Document = document;
        }

        public LayoutDocument Document { get; private set; }
    }
}
