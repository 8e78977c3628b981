/*
 * A TreeView subclass that carries a GridViewColumnCollection, so tree rows can be laid out in
 * columns. A converter turns an element's nesting depth among TreeViewItem ancestors into a left
 * indent. TreeListViewExpander gives the expander toggle its own type, which styles and templates
 * can key on.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorriNix
{
    public class TreeListView : TreeView
    {
        /// <summary>
        /// Column reordering is off unless set to true.
        /// </summary>
        public static readonly DependencyProperty AllowsColumnReorderProperty = DependencyProperty.Register("AllowsColumnReorder", typeof(bool), typeof(TreeListView), new UIPropertyMetadata(false));
        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register("Columns", typeof(GridViewColumnCollection), typeof(TreeListView), new UIPropertyMetadata(null));

        static TreeListView()
        {
            // Makes WPF look up the default style keyed by TreeListView instead of the one
            // TreeView uses.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeListView), new FrameworkPropertyMetadata(typeof(TreeListView)));
        }

        public TreeListView()
        {
            // Each instance gets its own collection here because the registered default is null. A
            // collection placed in the metadata default would be shared by every TreeListView.
            Columns = new GridViewColumnCollection();
        }

        public GridViewColumnCollection Columns
        {
            set { SetValue(ColumnsProperty, value); }
            get { return (GridViewColumnCollection)GetValue(ColumnsProperty); }
        }

        public bool AllowsColumnReorder
        {
            set { SetValue(AllowsColumnReorderProperty, value); }
            get { return (bool)GetValue(AllowsColumnReorderProperty); }
        }
    }

    public class TreeListViewExpander : System.Windows.Controls.Primitives.ToggleButton
    {
    }

    public class TreeListViewConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The width added per nesting level, in device-independent units.
        /// </summary>
        public const double Indentation = 10;

        /// <summary>
        /// Walks up the visual tree from value and counts every TreeViewItem on the path, itself
        /// included. The count starts at -1, so a top-level item gives 0. An element with three
        /// TreeViewItem ancestors gives 2 × 10 = 20. A null value returns null, and any target
        /// other than double or any value that is not a DependencyObject throws.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            else if ((targetType == typeof(double)) && typeof(DependencyObject).IsAssignableFrom(value.GetType()))
            {
                DependencyObject o = value as DependencyObject;
                int indentation = -1;

                while (o != null)
                {
                    if (typeof(TreeViewItem).IsAssignableFrom(o.GetType()))
                        indentation++;

                    o = VisualTreeHelper.GetParent(o);
                }
                return Indentation * indentation;
            }
            else
            {
                throw new NotSupportedException(string.Format("Cannot convert from <{0}> to <{1}> using <TreeListViewConverter>.", value.GetType(), targetType));
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter works one way only, so bindings that use it must not push values back.
            throw new NotSupportedException("This method is not supported.");
        }
    }
}
