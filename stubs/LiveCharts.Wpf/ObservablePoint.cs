// Stand-in for the LiveCharts library, written from the app's callers:
// a point whose X and Y changes are announced, so the chart redraws.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LiveCharts.Defaults
{
    public class ObservablePoint : INotifyPropertyChanged
    {
        private double _x;
        private double _y;

        public event PropertyChangedEventHandler PropertyChanged;

        public double X
        {
            get => _x;
            set { _x = value; OnPropertyChanged(); }
        }

        public double Y
        {
            get => _y;
            set { _y = value; OnPropertyChanged(); }
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
