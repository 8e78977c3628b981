// Stand-in for the TimelineLibrary control library: own code written from the program's callers,
// not the original library.
using System;

namespace TimelineLibrary
{
    /// <summary>
    /// One event of the timeline. A duration event is a bar from StartDate to EndDate, any other
    /// a point at StartDate. RowOverride is the row of the band it is drawn on (0 is the top one);
    /// EventColor is a colour name such as "Green", and gray is used when it is not set.
    /// </summary>
    public class TimelineEvent
    {
        public string Id { get; set; }
        public int RowOverride { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool IsDuration { get; set; }
        public string EventColor { get; set; }
    }
}
