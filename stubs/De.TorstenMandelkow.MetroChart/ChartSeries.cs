// Stand-in for the third-party De.TorstenMandelkow.MetroChart library: a series of a chart.
using System.Collections;
using System.Windows.Controls;

namespace De.TorstenMandelkow.MetroChart
{
    /// <summary>
    /// The items of a chart: ValueMember names the item property that gives the size of its slice,
    /// DisplayMember the one that gives its label. A new ItemsSource redraws the chart.
    /// </summary>
    public class ChartSeries : ItemsControl
    {
        /// <summary>The chart whose Series collection holds this series.</summary>
        internal ChartBase Owner { get; set; }

        public string SeriesTitle { get; set; }
        public string DisplayMember { get; set; }
        public string ValueMember { get; set; }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            Owner?.InvalidateVisual();
        }
    }
}
