// Stand-in for the GanttWPF control library (SCADAServis.Controls): own code written from the
// program's callers, not the original library.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SCADAServis.Controls
{
    /// <summary>
    /// Gantt chart: a time axis from Start to End, then for each group a header and its rows, a
    /// caption on the left and one bar per item. Groups, Start and End are plain properties, which
    /// may be set from any thread; Refresh draws them on the control's thread.
    /// </summary>
    public class ganttUC : UserControl
    {
        private const double CaptionWidth = 220;
        private const double RowHeight = 22;
        private const int TickCount = 6;

        public List<GanttGroup> Groups { get; set; } = new List<GanttGroup>();
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public ganttUC()
        {
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Draws the chart again from Groups, Start and End.
        /// </summary>
        public void Refresh()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CaptionWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // The axis: a label at each tick, and behind the rows a thin line at each tick.
            SpanPanel axis = new SpanPanel();
            SpanPanel lines = new SpanPanel();
            string format = End - Start > TimeSpan.FromDays(1) ? "g" : "t";
            for (int i = 0; i < TickCount; i++)
            {
                double at = (double)i / TickCount;
                DateTime tick = Start.AddTicks((long)((End - Start).Ticks * at));
                axis.Add(new TextBlock { Text = tick.ToString(format), Margin = new Thickness(3, 2, 3, 2) }, at);
                lines.Add(new Rectangle { Width = 1, Fill = Brushes.LightGray }, at);
            }
            grid.Children.Add(lines);
            Place(grid, axis, AddRow(grid, GridLength.Auto), 1);

            foreach (GanttGroup group in Groups)
            {
                Border header = new Border
                {
                    Background = Brushes.LightGray,
                    ToolTip = group.ToolTip,
                    Child = new TextBlock { Text = group.Caption, FontWeight = FontWeights.Bold, Margin = new Thickness(3, 2, 3, 2) }
                };
                Place(grid, header, AddRow(grid, GridLength.Auto), 0);
                Grid.SetColumnSpan(header, 2);

                foreach (GanttRow row in group.Rows)
                {
                    int r = AddRow(grid, new GridLength(RowHeight));
                    Border caption = new Border
                    {
                        Background = row.Color,
                        BorderBrush = Brushes.LightGray,
                        BorderThickness = new Thickness(0, 0, 1, 1),
                        Child = new TextBlock { Text = row.Caption, ToolTip = row.Caption, Margin = new Thickness(12, 2, 3, 2), TextTrimming = TextTrimming.CharacterEllipsis }
                    };
                    Place(grid, caption, r, 0);
                    SpanPanel lane = new SpanPanel();
                    foreach (GanttItem item in row.Items)
                    {
                        AddBar(lane, item);
                    }
                    Place(grid, new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1), Child = lane }, r, 1);
                }
            }

            // The tick lines, added first so they stay behind, run down every row below the axis.
            Grid.SetRow(lines, 1);
            Grid.SetColumn(lines, 1);
            Grid.SetRowSpan(lines, Math.Max(1, grid.RowDefinitions.Count - 1));
            ((ScrollViewer)Content).Content = grid;
        }

        private static int AddRow(Grid grid, GridLength height)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
            return grid.RowDefinitions.Count - 1;
        }

        private static void Place(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Adds the item's bar, cut to the axis; an item wholly outside the axis is not drawn.
        /// </summary>
        private void AddBar(SpanPanel lane, GanttItem item)
        {
            double length = (End - Start).Ticks;
            double from = Math.Max(0, (item.Start - Start).Ticks / length);
            double to = Math.Min(1, (item.End - Start).Ticks / length);
            if (from > 1 || to < 0 || item.End < item.Start)
            {
                return;
            }

            string tip = item.Caption + Environment.NewLine + item.Start.ToString("g") + " - " + item.End.ToString("g");
            if (!string.IsNullOrEmpty(item.ToolTipMessage))
            {
                tip += Environment.NewLine + item.ToolTipMessage;
            }
            Border bar = new Border
            {
                Background = new SolidColorBrush(item.Color),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0.5),
                Margin = new Thickness(0, 3, 0, 3),
                ToolTip = tip,
                Child = new TextBlock { Text = item.Caption, Margin = new Thickness(2, 0, 2, 0), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }
            };
            lane.Add(bar, from, to);
        }
    }
}
