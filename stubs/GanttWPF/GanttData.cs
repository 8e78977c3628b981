// Stand-in for the GanttWPF control library (SCADAServis.Controls): own code written from the
// program's callers, not the original library.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace SCADAServis.Controls
{
    /// <summary>
    /// A group of rows under one header. Plain data: it can be filled on any thread.
    /// </summary>
    public class GanttGroup
    {
        public string Caption { get; set; }
        public string ToolTip { get; set; }
        public List<GanttRow> Rows { get; set; } = new List<GanttRow>();
    }

    /// <summary>
    /// One line of the chart: a caption, with Color as its background, and its items.
    /// </summary>
    public class GanttRow
    {
        public string Caption { get; set; }
        public Brush Color { get; set; }
        public List<GanttItem> Items { get; set; } = new List<GanttItem>();
    }

    /// <summary>
    /// One bar from Start to End.
    /// </summary>
    public class GanttItem
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Caption { get; set; }
        public Color Color { get; set; } = Colors.SteelBlue;
        public string ToolTipMessage { get; set; }
    }
}
