// Stand-in for the LiveCharts library, written from the app's callers:
// tells a series how to read X and Y from each of its values (fluent X(...).Y(...)).
using System;
using System.Windows;

namespace LiveCharts.Configurations
{
    internal interface IPointMapper
    {
        Point Map(object value);
    }

    public class CartesianMapper<T> : IPointMapper
    {
        private Func<T, double> _x;
        private Func<T, double> _y;

        public CartesianMapper<T> X(Func<T, double> getX)
        {
            _x = getX;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> getY)
        {
            _y = getY;
            return this;
        }

        Point IPointMapper.Map(object value)
        {
            var item = (T)value;
            return new Point(_x == null ? 0 : _x(item), _y == null ? 0 : _y(item));
        }
    }
}
