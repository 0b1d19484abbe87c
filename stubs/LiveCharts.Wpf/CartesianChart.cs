// Stand-in for the LiveCharts.Wpf library, written from the app's callers:
// a plain panel holding its series (as children, so their bindings see the data context) and axes.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace LiveCharts.Wpf
{
    public class SeriesCollection : ObservableCollection<LineSeries>
    {
    }

    public class CartesianChart : Grid
    {
        public static readonly DependencyProperty HoverableProperty = DependencyProperty.Register(
            nameof(Hoverable), typeof(bool), typeof(CartesianChart), new PropertyMetadata(true));

        /// <summary>
        /// The default is null here, while LiveCharts gives each chart a default tooltip; nothing
        /// in this stub draws a tooltip, whatever the value.
        /// </summary>
        public static readonly DependencyProperty DataTooltipProperty = DependencyProperty.Register(
            nameof(DataTooltip), typeof(object), typeof(CartesianChart), new PropertyMetadata(null));

        public CartesianChart()
        {
            Series = new SeriesCollection();
            Series.CollectionChanged += OnSeriesChanged;
            AxisX = new AxesCollection();
            AxisY = new AxesCollection();
        }

        public bool Hoverable
        {
            get => (bool)GetValue(HoverableProperty);
            set => SetValue(HoverableProperty, value);
        }

        public object DataTooltip
        {
            get => GetValue(DataTooltipProperty);
            set => SetValue(DataTooltipProperty, value);
        }

        /// <summary>
        /// Series is get-only here, while LiveCharts lets a new collection be assigned to it.
        /// </summary>
        public SeriesCollection Series { get; }

        public AxesCollection AxisX { get; }

        public AxesCollection AxisY { get; }

        private void OnSeriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (LineSeries series in e.OldItems) Children.Remove(series);
            if (e.Action == NotifyCollectionChangedAction.Reset)
                Children.Clear();
            if (e.NewItems != null)
                foreach (LineSeries series in e.NewItems) Children.Add(series);
        }
    }
}
