// Stand-in for the third-party De.TorstenMandelkow.MetroChart library: pie and doughnut charts,
// drawn plainly (titles, one slice per item, a legend) with no theming.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace De.TorstenMandelkow.MetroChart
{
    /// <summary>
    /// Draws one slice per item of its series, sized by ValueMember, with the label from DisplayMember
    /// in a legend. A click on a slice selects its item; the selected slice stands out of the circle.
    /// </summary>
    public class PieChart : ChartBase
    {
        private static readonly Brush[] Palette =
        {
            Brushes.SteelBlue, Brushes.Orange, Brushes.SeaGreen, Brushes.IndianRed, Brushes.MediumPurple,
            Brushes.Goldenrod, Brushes.CadetBlue, Brushes.Olive, Brushes.Sienna, Brushes.SlateGray
        };

        /// <summary>The slices of the last drawing, for the clicks.</summary>
        private readonly List<KeyValuePair<Geometry, object>> _slices = new List<KeyValuePair<Geometry, object>>();

        public PieChart()
        {
            ClipToBounds = true;
        }

        /// <summary>Share of the radius left empty in the middle: none for a pie.</summary>
        protected virtual double HoleRatio => 0;

        private static object Read(object item, string member)
        {
            return item.GetType().GetProperty(member).GetValue(item, null);
        }

        private static double Value(ChartSeries series, object item)
        {
            return Math.Max(0, Convert.ToDouble(Read(item, series.ValueMember)));
        }

        /// <summary>Ring sector from start over sweep degrees, clockwise; with no hole, a pie sector.</summary>
        private static Geometry Slice(Point centre, double radius, double hole, double start, double sweep)
        {
            Point At(double r, double degrees)
            {
                double a = degrees * Math.PI / 180;
                return new Point(centre.X + r * Math.Cos(a), centre.Y + r * Math.Sin(a));
            }
            var geometry = new StreamGeometry();
            using (StreamGeometryContext g = geometry.Open())
            {
                bool large = sweep > 180;
                g.BeginFigure(At(radius, start), true, true);
                g.ArcTo(At(radius, start + sweep), new Size(radius, radius), 0, large, SweepDirection.Clockwise, true, false);
                g.LineTo(At(hole, start + sweep), true, false);
                if (hole > 0)
                {
                    g.ArcTo(At(hole, start), new Size(hole, hole), 0, large, SweepDirection.Counterclockwise, true, false);
                }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>Draws the text with its top left corner at the point and returns its height.</summary>
        private double Text(DrawingContext dc, string text, double size, FontWeight weight, Brush brush, Point at)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyles.Normal, weight, FontStretches.Normal), size, brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, at);
            return formatted.Height;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            _slices.Clear();
            double y = 4;
            y += Text(drawingContext, ChartTitle, 14, FontWeights.Bold, Brushes.Black, new Point(4, y));
            y += Text(drawingContext, ChartSubTitle, 12, FontWeights.Normal, Brushes.Gray, new Point(4, y));

            List<ChartSeries> filled = Series.Where(s => s.ItemsSource != null).ToList();
            double total = filled.Sum(s => s.ItemsSource.Cast<object>().Sum(item => Value(s, item)));
            double diameter = Math.Min(ActualHeight - y - 8, ActualWidth * 0.55);
            if (total <= 0 || diameter <= 0)
            {
                return;
            }
            double radius = diameter / 2;
            var centre = new Point(4 + radius, y + 4 + radius);
            double legendX = diameter + 16;
            double legendY = y + 4;
            double angle = -90;
            int colour = 0;
            foreach (ChartSeries series in filled)
            {
                legendY += Text(drawingContext, series.SeriesTitle, 12, FontWeights.Bold, Brushes.Black, new Point(legendX, legendY));
                foreach (object item in series.ItemsSource)
                {
                    Brush brush = Palette[colour++ % Palette.Length];
                    bool selected = Equals(item, SelectedItem);
                    double value = Value(series, item);
                    double sweep = Math.Min(value / total * 360, 359.99);
                    if (sweep > 0)
                    {
                        double middle = (angle + sweep / 2) * Math.PI / 180;
                        Vector offset = selected ? new Vector(6 * Math.Cos(middle), 6 * Math.Sin(middle)) : new Vector();
                        Geometry slice = Slice(centre + offset, radius, radius * HoleRatio, angle, sweep);
                        drawingContext.DrawGeometry(brush, selected ? new Pen(Brushes.Black, 2) : new Pen(Brushes.White, 1), slice);
                        _slices.Add(new KeyValuePair<Geometry, object>(slice, item));
                        angle += sweep;
                    }
                    drawingContext.DrawRectangle(brush, null, new Rect(legendX, legendY + 3, 10, 10));
                    legendY += Text(drawingContext, Read(item, series.DisplayMember) + "  " + value, 12,
                        selected ? FontWeights.Bold : FontWeights.Normal, Brushes.Black, new Point(legendX + 14, legendY));
                }
            }
        }

        /// <summary>Selects the item of the clicked slice before the chart's MouseLeftButtonUp handlers run.</summary>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            Point point = e.GetPosition(this);
            foreach (KeyValuePair<Geometry, object> slice in _slices)
            {
                if (slice.Key.FillContains(point))
                {
                    SelectedItem = slice.Value;
                    break;
                }
            }
        }
    }

    /// <summary>A pie chart with an empty middle.</summary>
    public class DoughnutChart : PieChart
    {
        protected override double HoleRatio => 0.5;
    }
}
