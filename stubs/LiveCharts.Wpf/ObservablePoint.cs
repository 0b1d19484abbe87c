// Stand-in for the LiveCharts library, written from the app's callers: a chart point.
namespace LiveCharts.Defaults
{
    public class ObservablePoint
    {
        public double X { get; set; }

        public double Y { get; set; }
    }
}
