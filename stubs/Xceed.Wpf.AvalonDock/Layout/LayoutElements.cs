// Stand-in for the Xceed.Wpf.AvalonDock library (see README): own code written from the program's calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A node of the layout tree that a DockingManager shows.
    /// </summary>
    public interface ILayoutElement
    {
        /// <summary>
        /// The elements directly under this one.
        /// </summary>
        IEnumerable<ILayoutElement> ChildElements { get; }
    }

    /// <summary>
    /// An element that a LayoutPanel can hold: a panel or a pane.
    /// </summary>
    public interface ILayoutPanelElement : ILayoutElement
    {
    }

    [ContentProperty("RootPanel")]
    public class LayoutRoot : ILayoutElement
    {
        public LayoutPanel RootPanel { get; set; }

        IEnumerable<ILayoutElement> ILayoutElement.ChildElements
        {
            get { return RootPanel == null ? new ILayoutElement[0] : new ILayoutElement[] { RootPanel }; }
        }
    }

    /// <summary>
    /// Puts its children side by side (Horizontal) or one above the other (Vertical).
    /// </summary>
    [ContentProperty("Children")]
    public class LayoutPanel : ILayoutPanelElement
    {
        private readonly List<ILayoutPanelElement> children = new List<ILayoutPanelElement>();

        public Orientation Orientation { get; set; }

        public List<ILayoutPanelElement> Children
        {
            get { return children; }
        }

        IEnumerable<ILayoutElement> ILayoutElement.ChildElements
        {
            get { return children; }
        }
    }

    /// <summary>
    /// The documents, shown as tabs that can be closed.
    /// </summary>
    [ContentProperty("Children")]
    public class LayoutDocumentPane : ILayoutPanelElement
    {
        private readonly ObservableCollection<LayoutContent> children = new ObservableCollection<LayoutContent>();

        public ObservableCollection<LayoutContent> Children
        {
            get { return children; }
        }

        IEnumerable<ILayoutElement> ILayoutElement.ChildElements
        {
            get { return children; }
        }
    }

    /// <summary>
    /// Tool panels (server tree, messages, search...), shown as tabs.
    /// </summary>
    [ContentProperty("Children")]
    public class LayoutAnchorablePane : ILayoutPanelElement
    {
        private readonly ObservableCollection<LayoutAnchorable> children = new ObservableCollection<LayoutAnchorable>();

        public ObservableCollection<LayoutAnchorable> Children
        {
            get { return children; }
        }

        IEnumerable<ILayoutElement> ILayoutElement.ChildElements
        {
            get { return children; }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Every element under the given one, depth first; the element itself is left out.
        /// </summary>
        public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
        {
            foreach (var child in element.ChildElements)
            {
                yield return child;
                foreach (var below in child.Descendents())
                {
                    yield return below;
                }
            }
        }
    }
}
