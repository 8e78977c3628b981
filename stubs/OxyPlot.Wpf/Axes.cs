// Stand-in for the third-party OxyPlot.Wpf library (old XAML API): the axes a Plot shows,
// handed on to OxyPlot.Core's axes when the Plot builds its model.
using System;
using System.Windows;
using CoreAxes = OxyPlot.Axes;

namespace OxyPlot
{
    /// <summary>Side of the plot area an axis stands on (old API name of OxyPlot.Axes.AxisPosition).</summary>
    public enum AxisPosition
    {
        Left,
        Bottom
    }

    /// <summary>Step between the labels of a date axis (old API name of OxyPlot.Axes.DateTimeIntervalType).</summary>
    public enum DateTimeIntervalType
    {
        Auto,
        Minutes,
        Hours,
        Days
    }
}

namespace OxyPlot.Wpf
{
    /// <summary>
    /// An axis of a Plot; its settings are copied to a new OxyPlot.Core axis each time the Plot builds its model.
    /// </summary>
    public abstract class Axis : FrameworkElement
    {
        public AxisPosition Position { get; set; } = AxisPosition.Left;
        public LineStyle MajorGridlineStyle { get; set; } = LineStyle.None;
        public double FontSize { get; set; } = double.NaN;
        public bool IsZoomEnabled { get; set; } = true;

        internal CoreAxes.Axis ToCore()
        {
            CoreAxes.Axis axis = CreateCore();
            axis.Position = (CoreAxes.AxisPosition)Enum.Parse(typeof(CoreAxes.AxisPosition), Position.ToString());
            axis.MajorGridlineStyle = MajorGridlineStyle;
            axis.FontSize = FontSize;
            axis.IsZoomEnabled = IsZoomEnabled;
            return axis;
        }

        internal abstract CoreAxes.Axis CreateCore();
    }

    /// <summary>A numeric axis.</summary>
    public class LinearAxis : Axis
    {
        internal override CoreAxes.Axis CreateCore()
        {
            return new CoreAxes.LinearAxis();
        }
    }

    /// <summary>A date axis: DateTime values are placed by OxyPlot.Core's DateTimeAxis.ToDouble.</summary>
    public class DateTimeAxis : LinearAxis
    {
        public DateTimeIntervalType IntervalType { get; set; } = DateTimeIntervalType.Auto;

        internal override CoreAxes.Axis CreateCore()
        {
            return new CoreAxes.DateTimeAxis
            {
                IntervalType = (CoreAxes.DateTimeIntervalType)Enum.Parse(typeof(CoreAxes.DateTimeIntervalType), IntervalType.ToString())
            };
        }
    }
}
