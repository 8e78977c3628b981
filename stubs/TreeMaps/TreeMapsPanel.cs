// Stand-in for the TreeMaps control library (TreeMaps.Controls): own code written from the
// program's callers, not the original library.
using System.Windows;
using System.Windows.Controls;

namespace TreeMaps.Controls
{
    /// <summary>
    /// A panel that gives each child an area proportional to its attached Weight. The derived
    /// panel decides where the areas go.
    /// </summary>
    public abstract class TreeMapsPanel : Panel
    {
        public static readonly DependencyProperty WeightProperty = DependencyProperty.RegisterAttached(
            "Weight", typeof(double), typeof(TreeMapsPanel),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public static double GetWeight(DependencyObject element)
        {
            return (double)element.GetValue(WeightProperty);
        }

        public static void SetWeight(DependencyObject element, double value)
        {
            element.SetValue(WeightProperty, value);
        }

        /// <summary>
        /// Returns one rectangle per child, in the order of InternalChildren.
        /// </summary>
        protected abstract Rect[] ComputeRectangles(Size size);

        protected override Size MeasureOverride(Size availableSize)
        {
            // The map fills the space it is given; with no bound it has no area to share.
            Size size = new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                                 double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
            Rect[] rects = ComputeRectangles(size);
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                InternalChildren[i].Measure(rects[i].Size);
            }
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Rect[] rects = ComputeRectangles(finalSize);
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                InternalChildren[i].Arrange(rects[i]);
            }
            return finalSize;
        }
    }
}
