// Stand-in for the LiveCharts.Wpf library, written from the app's callers: an axis of a cartesian chart.
using System.Collections.ObjectModel;

namespace LiveCharts.Wpf
{
    public class Axis
    {
        public bool ShowLabels { get; set; } = true;

        public double MinValue { get; set; } = double.NaN;
    }

    public class AxesCollection : Collection<Axis>
    {
    }
}
