// Stand-in for the TimelineLibrary control library: own code written from the program's callers,
// not the original library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TimelineLibrary
{
    /// <summary>
    /// Holds the events, the time range and the selection; the TimelineBand children draw them.
    /// Being a Grid, it lays its bands out with the usual Grid.Row settings.
    /// </summary>
    public class TimelineTray : Grid
    {
        private DateTime _minDateTime;
        private DateTime _maxDateTime;
        private DateTime _currentDateTime;

        internal List<TimelineEvent> Events { get; private set; } = new List<TimelineEvent>();

        public DateTime MinDateTime
        {
            get { return _minDateTime; }
            set { _minDateTime = value; RedrawBands(); }
        }

        public DateTime MaxDateTime
        {
            get { return _maxDateTime; }
            set { _maxDateTime = value; RedrawBands(); }
        }

        /// <summary>
        /// Marked by a line across the bands.
        /// </summary>
        public DateTime CurrentDateTime
        {
            get { return _currentDateTime; }
            set { _currentDateTime = value; RedrawBands(); }
        }

        /// <summary>
        /// The events picked by a click (a Ctrl+click adds or removes one).
        /// </summary>
        public List<TimelineEvent> SelectedTimelineEvents { get; } = new List<TimelineEvent>();

        public void ClearEvents()
        {
            Events.Clear();
            SelectedTimelineEvents.Clear();
            RedrawBands();
        }

        /// <summary>
        /// Replaces the events. With keepSelection, the new events whose Id was selected are
        /// selected; otherwise the selection is emptied.
        /// </summary>
        public void ResetEvents(List<TimelineEvent> events, bool keepSelection)
        {
            List<string> selectedIds = keepSelection ? SelectedTimelineEvents.Select(e => e.Id).ToList() : new List<string>();
            Events = new List<TimelineEvent>(events);
            SelectedTimelineEvents.Clear();
            SelectedTimelineEvents.AddRange(Events.Where(e => selectedIds.Contains(e.Id)));
            RedrawBands();
        }

        /// <summary>
        /// A plain click selects only the event (or nothing, when null); with add the event is
        /// added to the selection, or removed if it was in it.
        /// </summary>
        internal void SelectEvent(TimelineEvent timelineEvent, bool add)
        {
            if (!add)
            {
                SelectedTimelineEvents.Clear();
            }
            if (timelineEvent != null && !SelectedTimelineEvents.Remove(timelineEvent))
            {
                SelectedTimelineEvents.Add(timelineEvent);
            }
            RedrawBands();
        }

        private void RedrawBands()
        {
            foreach (TimelineBand band in Children.OfType<TimelineBand>())
            {
                band.Redraw();
            }
        }
    }
}
