// Stand-in for the LiveCharts.Wpf library, written from the app's callers:
// a line series holding its values, mapper and brushes; it draws nothing.
using System.Collections;
using System.Windows;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class LineSeries : FrameworkElement
    {
        public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
            nameof(Values), typeof(IEnumerable), typeof(LineSeries));

        public static readonly DependencyProperty ConfigurationProperty = DependencyProperty.Register(
            nameof(Configuration), typeof(object), typeof(LineSeries));

        public IEnumerable Values
        {
            get => (IEnumerable)GetValue(ValuesProperty);
            set => SetValue(ValuesProperty, value);
        }

        public object Configuration
        {
            get => GetValue(ConfigurationProperty);
            set => SetValue(ConfigurationProperty, value);
        }

        public Brush Stroke { get; set; }

        public Brush Fill { get; set; }

        public Geometry PointGeometry { get; set; }
    }
}
