// Stand-in for the MaterialDesignThemes library, written from the app's callers:
// PackIcon draws the glyph named by Kind in its foreground colour (mouse events come from UIElement).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        WindowMinimize,
        Close
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.WindowMinimize, FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // a transparent fill keeps the whole icon clickable
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            var pen = new Pen(Foreground ?? Brushes.Black, 1.5);
            if (Kind == PackIconKind.Close)
            {
                dc.DrawLine(pen, new Point(w * 0.25, h * 0.25), new Point(w * 0.75, h * 0.75));
                dc.DrawLine(pen, new Point(w * 0.75, h * 0.25), new Point(w * 0.25, h * 0.75));
            }
            else
            {
                dc.DrawLine(pen, new Point(w * 0.25, h * 0.6), new Point(w * 0.75, h * 0.6));
            }
        }
    }
}
