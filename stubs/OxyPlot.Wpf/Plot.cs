// Stand-in for the third-party OxyPlot.Wpf library (old XAML API): the Plot control.
// It builds an OxyPlot.Core PlotModel from its series and axes and draws it with WpfRenderContext.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// A chart of line series over axes. The model is built again on the next render after a series
    /// gets new items, a new title or another visibility, or after the series or axes change.
    /// </summary>
    public class Plot : Control
    {
        private PlotModel _model;

        public Plot()
        {
            Series = new ObservableCollection<Series>();
            Axes = new ObservableCollection<Axis>();
            Series.CollectionChanged += Series_CollectionChanged;
            Axes.CollectionChanged += (sender, e) => Invalidate();
        }

        public string Title { get; set; }

        public ObservableCollection<Series> Series { get; }

        public ObservableCollection<Axis> Axes { get; }

        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Series series in Series)
            {
                series.Owner = this;
            }
            Invalidate();
        }

        internal void Invalidate()
        {
            _model = null;
            InvalidateVisual();
        }

        /// <summary>Hidden series are left out of the model; Core adds default axes where none is given.</summary>
        private PlotModel BuildModel()
        {
            var model = new PlotModel { Title = Title };
            foreach (Axis axis in Axes)
            {
                model.Axes.Add(axis.ToCore());
            }
            var shown = Series.Where(s => s.Visibility == Visibility.Visible).ToList();
            foreach (Series series in shown)
            {
                model.Series.Add(series.ToCore());
            }
            if (shown.Any(s => !string.IsNullOrEmpty(s.Title)))
            {
                model.Legends.Add(new Legends.Legend());
            }
            return model;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (_model == null)
            {
                _model = BuildModel();
            }
            IPlotModel model = _model;
            model.Update(true);
            var context = new WpfRenderContext(drawingContext, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            model.Render(context, new OxyRect(0, 0, ActualWidth, ActualHeight));
        }
    }
}
