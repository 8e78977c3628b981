// Stand-in for the third-party OxyPlot.Wpf library (old XAML API): the series of a Plot.
// The items are read by OxyPlot.Core's LineSeries, through the properties that DataFieldX and DataFieldY name.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using CoreSeries = OxyPlot.Series;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// A series of a Plot: ItemsSource holds its points; a new list or a change of Title or Visibility redraws the Plot.
    /// </summary>
    public abstract class Series : ItemsControl
    {
        private string _title;

        /// <summary>The Plot whose Series collection holds this series.</summary>
        internal Plot Owner { get; set; }

        public string Title
        {
            get { return _title; }
            set { _title = value; Owner?.Invalidate(); }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            Owner?.Invalidate();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
            {
                Owner?.Invalidate();
            }
        }

        internal abstract CoreSeries.Series ToCore();
    }

    /// <summary>A line through the items, X and Y read from the item properties named by DataFieldX and DataFieldY.</summary>
    public class LineSeries : Series
    {
        public string DataFieldX { get; set; }
        public string DataFieldY { get; set; }

        internal override CoreSeries.Series ToCore()
        {
            return new CoreSeries.LineSeries
            {
                Title = Title,
                ItemsSource = ItemsSource,
                DataFieldX = DataFieldX,
                DataFieldY = DataFieldY
            };
        }
    }
}
