// Stand-in for the GanttWPF control library (SCADAServis.Controls): own code written from the
// program's callers, not the original library.
using System;
using System.Windows;
using System.Windows.Controls;

namespace SCADAServis.Controls
{
    /// <summary>
    /// Places each child across its height, from the fraction From to the fraction To of its
    /// width. A child with no To (NaN) is a mark: it starts at From with its own width.
    /// </summary>
    internal class SpanPanel : Panel
    {
        // A bar never gets thinner than this, so a short run stays visible on a long axis.
        private const double MinBarWidth = 2;

        private static readonly DependencyProperty SpanProperty = DependencyProperty.RegisterAttached(
            "Span", typeof(Point), typeof(SpanPanel), new FrameworkPropertyMetadata(new Point()));

        public SpanPanel()
        {
            ClipToBounds = true;
        }

        public void Add(UIElement child, double from, double to = double.NaN)
        {
            child.SetValue(SpanProperty, new Point(from, to));
            Children.Add(child);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double height = 0;
            foreach (UIElement child in InternalChildren)
            {
                Point span = (Point)child.GetValue(SpanProperty);
                double width = double.IsNaN(span.Y) ? double.PositiveInfinity : Math.Max(MinBarWidth, availableSize.Width * (span.Y - span.X));
                child.Measure(new Size(width, availableSize.Height));
                height = Math.Max(height, child.DesiredSize.Height);
            }
            return new Size(0, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                Point span = (Point)child.GetValue(SpanProperty);
                double width = double.IsNaN(span.Y) ? child.DesiredSize.Width : Math.Max(MinBarWidth, finalSize.Width * (span.Y - span.X));
                child.Arrange(new Rect(finalSize.Width * span.X, 0, width, finalSize.Height));
            }
            return finalSize;
        }
    }
}
