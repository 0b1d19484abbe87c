// Stand-in for the LiveCharts library, written from the app's callers:
// tells a series how to read X and Y from each of its values (fluent X(...).Y(...)).
using System;

namespace LiveCharts.Configurations
{
    public class CartesianMapper<T>
    {
        public Func<T, double> XValue { get; private set; }
        public Func<T, double> YValue { get; private set; }

        public CartesianMapper<T> X(Func<T, double> getX)
        {
            XValue = getX;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> getY)
        {
            YValue = getY;
            return this;
        }
    }
}
