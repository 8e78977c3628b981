// Stand-in for the third-party De.TorstenMandelkow.MetroChart library: what every chart has,
// titles, series and the selected item.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace De.TorstenMandelkow.MetroChart
{
    /// <summary>
    /// A chart with a title, a subtitle and its series. SelectedItem is the item of the highlighted slice.
    /// </summary>
    public abstract class ChartBase : Control
    {
        public static readonly DependencyProperty ChartTitleProperty = DependencyProperty.Register(
            "ChartTitle", typeof(string), typeof(ChartBase), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ChartSubTitleProperty = DependencyProperty.Register(
            "ChartSubTitle", typeof(string), typeof(ChartBase), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", typeof(object), typeof(ChartBase), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        protected ChartBase()
        {
            Series = new ObservableCollection<ChartSeries>();
            Series.CollectionChanged += (sender, e) =>
            {
                foreach (ChartSeries series in Series)
                {
                    series.Owner = this;
                }
                InvalidateVisual();
            };
        }

        public string ChartTitle
        {
            get { return (string)GetValue(ChartTitleProperty); }
            set { SetValue(ChartTitleProperty, value); }
        }

        public string ChartSubTitle
        {
            get { return (string)GetValue(ChartSubTitleProperty); }
            set { SetValue(ChartSubTitleProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public ObservableCollection<ChartSeries> Series { get; }
    }
}
