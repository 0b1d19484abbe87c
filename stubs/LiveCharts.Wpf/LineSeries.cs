// Stand-in for the LiveCharts.Wpf library, written from the app's callers:
// a line series drawn as a polyline of its values (read through Configuration), scaled to the
// chart's size, starting at the axes' MinValue where set; it redraws when the values change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LiveCharts.Configurations;

namespace LiveCharts.Wpf
{
    public class LineSeries : FrameworkElement
    {
        public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
            nameof(Values), typeof(IEnumerable), typeof(LineSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((LineSeries)d).OnValuesChanged(e)));

        public static readonly DependencyProperty ConfigurationProperty = DependencyProperty.Register(
            nameof(Configuration), typeof(object), typeof(LineSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            nameof(Stroke), typeof(Brush), typeof(LineSeries),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            nameof(Fill), typeof(Brush), typeof(LineSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PointGeometryProperty = DependencyProperty.Register(
            nameof(PointGeometry), typeof(Geometry), typeof(LineSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly List<INotifyPropertyChanged> _watchedPoints = new List<INotifyPropertyChanged>();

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

        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public Brush Fill
        {
            get => (Brush)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }

        public Geometry PointGeometry
        {
            get => (Geometry)GetValue(PointGeometryProperty);
            set => SetValue(PointGeometryProperty, value);
        }

        private void OnValuesChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyCollectionChanged oldValues) oldValues.CollectionChanged -= OnCollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newValues) newValues.CollectionChanged += OnCollectionChanged;
            WatchPoints();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            WatchPoints();
            InvalidateVisual();
        }

        private void OnPointChanged(object sender, PropertyChangedEventArgs e) => InvalidateVisual();

        private void WatchPoints()
        {
            foreach (var point in _watchedPoints) point.PropertyChanged -= OnPointChanged;
            _watchedPoints.Clear();
            if (Values == null) return;
            foreach (var point in Values.OfType<INotifyPropertyChanged>())
            {
                point.PropertyChanged += OnPointChanged;
                _watchedPoints.Add(point);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (Values == null || Configuration is not IPointMapper mapper) return;
            var points = Values.Cast<object>().Select(mapper.Map).ToList();
            if (points.Count == 0 || ActualWidth <= 0 || ActualHeight <= 0) return;

            var chart = Parent as CartesianChart;
            double minX = MinOf(chart?.AxisX, points.Min(p => p.X)), maxX = Math.Max(points.Max(p => p.X), minX);
            double minY = MinOf(chart?.AxisY, points.Min(p => p.Y)), maxY = Math.Max(points.Max(p => p.Y), minY);
            double spanX = maxX > minX ? maxX - minX : 1, spanY = maxY > minY ? maxY - minY : 1;
            var screen = points
                .Select(p => new Point((p.X - minX) / spanX * ActualWidth, ActualHeight - (p.Y - minY) / spanY * ActualHeight))
                .ToList();

            var line = new StreamGeometry();
            using (var ctx = line.Open())
            {
                ctx.BeginFigure(screen[0], false, false);
                ctx.PolyLineTo(screen.Skip(1).ToList(), true, true);
            }
            if (Fill != null)
            {
                var area = new StreamGeometry();
                using (var ctx = area.Open())
                {
                    ctx.BeginFigure(new Point(screen[0].X, ActualHeight), true, true);
                    ctx.PolyLineTo(screen.Append(new Point(screen[^1].X, ActualHeight)).ToList(), false, false);
                }
                dc.DrawGeometry(Fill, null, area);
            }
            var pen = new Pen(Stroke, 2);
            dc.DrawGeometry(null, pen, line);
            if (PointGeometry != null)
            {
                foreach (var p in screen)
                {
                    dc.PushTransform(new TranslateTransform(p.X, p.Y));
                    dc.DrawGeometry(Fill, pen, PointGeometry);
                    dc.Pop();
                }
            }
        }

        private static double MinOf(AxesCollection axes, double dataMin)
        {
            var axis = axes?.FirstOrDefault();
            return axis == null || double.IsNaN(axis.MinValue) ? dataMin : axis.MinValue;
        }
    }
}
