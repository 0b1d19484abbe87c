// Stand-in for the LiveCharts library, written from the app's callers:
// the observable list of values a series plots.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
        public ChartValues(IEnumerable<T> values) : base(values)
        {
        }
    }
}
