// Stand-in for the TimelineLibrary control library: own code written from the program's callers,
// not the original library.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TimelineLibrary
{
    /// <summary>
    /// Draws the events of its TimelineTray between MinDateTime and MaxDateTime: a scale on top
    /// graduated in ItemSourceType units ("minutes", "hours" or "days"), then the events on their
    /// rows. The main band writes the titles; another band only shows the marks. A click on an
    /// event selects it, a click beside the events clears the selection.
    /// </summary>
    public class TimelineBand : UserControl
    {
        private const double ScaleHeight = 20;
        private const double MaxRowHeight = 24;
        private const double LabelWidth = 120;

        private readonly Canvas _canvas = new Canvas { ClipToBounds = true, Background = Brushes.White };

        public bool IsMainBand { get; set; }
        public string ItemSourceType { get; set; }

        public TimelineBand()
        {
            Content = _canvas;
            _canvas.SizeChanged += (sender, e) => Redraw();
            _canvas.MouseLeftButtonDown += (sender, e) => Tray?.SelectEvent(null, IsAdding());
        }

        private TimelineTray Tray
        {
            get { return Parent as TimelineTray; }
        }

        private static bool IsAdding()
        {
            return (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        }

        internal void Redraw()
        {
            _canvas.Children.Clear();
            TimelineTray tray = Tray;
            double width = _canvas.ActualWidth;
            if (tray == null || width <= 0 || tray.MaxDateTime <= tray.MinDateTime)
            {
                return;
            }
            // Pixels per tick of time.
            double scale = width / (tray.MaxDateTime - tray.MinDateTime).Ticks;
            Func<DateTime, double> x = date => (date - tray.MinDateTime).Ticks * scale;

            DrawScale(tray, scale, x);
            if (tray.CurrentDateTime >= tray.MinDateTime && tray.CurrentDateTime <= tray.MaxDateTime)
            {
                Add(new Rectangle { Width = 1, Height = _canvas.ActualHeight, Fill = Brushes.Orange }, x(tray.CurrentDateTime), 0);
            }

            int rows = tray.Events.Count == 0 ? 1 : tray.Events.Max(e => e.RowOverride) + 1;
            double rowHeight = Math.Min(MaxRowHeight, (_canvas.ActualHeight - ScaleHeight) / rows);
            foreach (TimelineEvent timelineEvent in tray.Events)
            {
                DateTime end = timelineEvent.IsDuration ? timelineEvent.EndDate : timelineEvent.StartDate;
                if (end >= tray.MinDateTime && timelineEvent.StartDate <= tray.MaxDateTime)
                {
                    DrawEvent(tray, timelineEvent, x, ScaleHeight + timelineEvent.RowOverride * rowHeight, rowHeight);
                }
            }
        }

        /// <summary>
        /// Graduations every ItemSourceType unit, or every few units when labels would overlap.
        /// </summary>
        private void DrawScale(TimelineTray tray, double scale, Func<DateTime, double> x)
        {
            TimeSpan unit;
            string format;
            switch (ItemSourceType)
            {
                case "minutes":
                    unit = TimeSpan.FromMinutes(1);
                    format = "t";
                    break;
                case "days":
                    unit = TimeSpan.FromDays(1);
                    format = "d";
                    break;
                default:
                    unit = TimeSpan.FromHours(1);
                    format = "g";
                    break;
            }
            // The fewest units that leave room for a label, rounded up to 1, 2, 3, 6, 12 or a multiple
            // of 24, so that hour graduations fall on the same hours every day.
            long units = Math.Max(1, (long)Math.Ceiling(LabelWidth / (unit.Ticks * scale)));
            units = units > 12 ? (units + 23) / 24 * 24 : new long[] { 1, 2, 3, 6, 12 }.First(n => n >= units);
            long step = unit.Ticks * units;
            for (long ticks = (tray.MinDateTime.Ticks + step - 1) / step * step; ticks <= tray.MaxDateTime.Ticks; ticks += step)
            {
                DateTime date = new DateTime(ticks);
                Add(new Rectangle { Width = 1, Height = _canvas.ActualHeight, Fill = Brushes.LightGray }, x(date), 0);
                Add(new TextBlock { Text = date.ToString(format), Margin = new Thickness(3, 2, 0, 0) }, x(date), 0);
            }
        }

        private void DrawEvent(TimelineTray tray, TimelineEvent timelineEvent, Func<DateTime, double> x, double top, double height)
        {
            Color color = timelineEvent.EventColor == null ? Colors.Gray : (Color)ColorConverter.ConvertFromString(timelineEvent.EventColor);
            bool selected = tray.SelectedTimelineEvents.Contains(timelineEvent);
            TextBlock title = new TextBlock { Text = IsMainBand ? timelineEvent.Title : null, Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center };
            string when = timelineEvent.StartDate.ToString("g");
            double left = x(timelineEvent.StartDate);

            Border frame;
            if (timelineEvent.IsDuration)
            {
                // A bar from start to end, cut to the band, with the title inside.
                when += " - " + timelineEvent.EndDate.ToString("g");
                left = Math.Max(0, left);
                double right = Math.Min(_canvas.ActualWidth, x(timelineEvent.EndDate));
                frame = new Border { Width = Math.Max(3, right - left), Background = new SolidColorBrush(color), Child = title };
            }
            else
            {
                // A dot centred on the date, with the title beside it.
                StackPanel point = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent };
                point.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center });
                point.Children.Add(title);
                frame = new Border { Child = point };
                left -= 4.5;
            }
            frame.Height = Math.Max(1, height - 2);
            frame.BorderBrush = Brushes.Black;
            frame.BorderThickness = new Thickness(selected ? 2 : 0);
            frame.ToolTip = timelineEvent.Title + Environment.NewLine + when + Environment.NewLine + timelineEvent.Description;
            frame.MouseLeftButtonDown += (sender, e) =>
            {
                tray.SelectEvent(timelineEvent, IsAdding());
                e.Handled = true;
            };
            Add(frame, left, top + 1);
        }

        private void Add(UIElement element, double left, double top)
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            _canvas.Children.Add(element);
        }
    }
}
