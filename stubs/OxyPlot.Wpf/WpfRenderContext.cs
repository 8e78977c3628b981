// Stand-in for the third-party OxyPlot.Wpf library: a small render context that draws
// OxyPlot.Core's plot elements onto a WPF DrawingContext (plain shapes and text, rectangular clipping).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Draws OxyPlot.Core's lines, polygons, rectangles, ellipses and text straight into the WPF
    /// DrawingContext that the Plot's OnRender passes in, keeping a count of pushed clips; every
    /// method here ignores its edgeRenderingMode argument, whereas OxyPlot's own WPF render context
    /// uses it to set anti-aliasing and edge snapping.
    /// </summary>
    internal class WpfRenderContext : RenderContextBase
    {
        private readonly DrawingContext _dc;
        private readonly double _pixelsPerDip;
        private int _clipCount;

        public WpfRenderContext(DrawingContext dc, double pixelsPerDip)
        {
            _dc = dc;
            _pixelsPerDip = pixelsPerDip;
        }

        private static Brush ToBrush(OxyColor color)
        {
            return color.IsVisible() ? new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)) : null;
        }

        private static Pen ToPen(OxyColor color, double thickness, double[] dashArray = null, LineJoin lineJoin = LineJoin.Miter)
        {
            if (!color.IsVisible() || thickness <= 0)
            {
                return null;
            }
            var pen = new Pen(ToBrush(color), thickness);
            if (dashArray != null)
            {
                // WPF counts dashes in pen widths, Core in device units.
                pen.DashStyle = new DashStyle(dashArray.Select(d => d / thickness), 0);
            }
            pen.LineJoin = lineJoin == LineJoin.Round ? PenLineJoin.Round : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter;
            return pen;
        }

        private static StreamGeometry ToGeometry(IList<ScreenPoint> points, bool closed)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext g = geometry.Open())
            {
                g.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
                g.PolyLineTo(points.Skip(1).Select(p => new Point(p.X, p.Y)).ToList(), true, true);
            }
            return geometry;
        }

        private static Rect ToRect(OxyRect rect)
        {
            return new Rect(rect.Left, rect.Top, rect.Width, rect.Height);
        }

        private FormattedText Format(string text, string fontFamily, double fontSize, double fontWeight, Brush brush)
        {
            var typeface = new Typeface(new FontFamily(fontFamily ?? "Segoe UI"), FontStyles.Normal,
                FontWeight.FromOpenTypeWeight((int)fontWeight), FontStretches.Normal);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize,
                brush ?? Brushes.Black, _pixelsPerDip);
        }

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray = null, LineJoin lineJoin = LineJoin.Miter)
        {
            Pen pen = ToPen(stroke, thickness, dashArray, lineJoin);
            if (pen != null && points.Count > 1)
            {
                _dc.DrawGeometry(null, pen, ToGeometry(points, false));
            }
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray = null, LineJoin lineJoin = LineJoin.Miter)
        {
            if (points.Count > 1)
            {
                _dc.DrawGeometry(ToBrush(fill), ToPen(stroke, thickness, dashArray, lineJoin), ToGeometry(points, true));
            }
        }

        public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        {
            _dc.DrawRectangle(ToBrush(fill), ToPen(stroke, thickness), ToRect(rect));
        }

        public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode)
        {
            _dc.DrawEllipse(ToBrush(fill), ToPen(stroke, thickness), new Point(rect.Center.X, rect.Center.Y), rect.Width / 2, rect.Height / 2);
        }

        /// <summary>Draws the text at p, aligned to it and turned by rotation degrees around it.</summary>
        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily = null, double fontSize = 10, double fontWeight = 500, double rotation = 0, HorizontalAlignment halign = HorizontalAlignment.Left, VerticalAlignment valign = VerticalAlignment.Top, OxySize? maxSize = null)
        {
            // The maxSize argument is never read, so text is drawn at its full measured size,
            // while OxyPlot's own WPF context uses maxSize to limit the text it draws.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            FormattedText formatted = Format(text, fontFamily, fontSize, fontWeight, ToBrush(fill));
            double dx = halign == HorizontalAlignment.Center ? -formatted.Width / 2 : halign == HorizontalAlignment.Right ? -formatted.Width : 0;
            double dy = valign == VerticalAlignment.Middle ? -formatted.Height / 2 : valign == VerticalAlignment.Bottom ? -formatted.Height : 0;
            _dc.PushTransform(new TranslateTransform(p.X, p.Y));
            _dc.PushTransform(new RotateTransform(rotation));
            _dc.DrawText(formatted, new Point(dx, dy));
            _dc.Pop();
            _dc.Pop();
        }

        public override OxySize MeasureText(string text, string fontFamily = null, double fontSize = 10, double fontWeight = 500)
        {
            if (string.IsNullOrEmpty(text))
            {
                return OxySize.Empty;
            }
            FormattedText formatted = Format(text, fontFamily, fontSize, fontWeight, null);
            return new OxySize(formatted.Width, formatted.Height);
        }

        public override int ClipCount => _clipCount;

        public override void PushClip(OxyRect clippingRectangle)
        {
            _dc.PushClip(new RectangleGeometry(ToRect(clippingRectangle)));
            _clipCount++;
        }

        public override void PopClip()
        {
            _dc.Pop();
            _clipCount--;
        }
    }
}
