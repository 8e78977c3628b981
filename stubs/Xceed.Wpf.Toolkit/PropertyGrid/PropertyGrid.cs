// Stand-in for the Xceed.Wpf.Toolkit library (see README): own code written from the program's calls.
using System.Collections;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>
    /// Lists the public properties of SelectedObject and writes the edited values back into that
    /// same object; the framework's Windows Forms property grid does the work.
    /// </summary>
    public class PropertyGrid : Control
    {
        private readonly System.Windows.Forms.PropertyGrid grid = new System.Windows.Forms.PropertyGrid();
        private readonly WindowsFormsHost host;

        public PropertyGrid()
        {
            host = new WindowsFormsHost { Child = grid };
            AddLogicalChild(host);
            AddVisualChild(host);
        }

        public object SelectedObject
        {
            get { return grid.SelectedObject; }
            set { grid.SelectedObject = value; }
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return host;
        }

        protected override IEnumerator LogicalChildren
        {
            get { return new object[] { host }.GetEnumerator(); }
        }
    }
}
