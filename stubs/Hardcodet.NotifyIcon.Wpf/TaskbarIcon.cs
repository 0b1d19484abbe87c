// Stand-in for the Hardcodet.NotifyIcon.Wpf library, written from the app's callers.
// TaskbarIcon holds the tray popup content (TrayPopup) inside a Popup (TrayPopupResolved) and
// declares the PreviewTrayPopupOpen routed event. The Windows shell tray icon itself is a
// Windows host and is not rebuilt here, so nothing in this stand-in opens the popup.
using System.Collections;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        public static readonly DependencyProperty TrayPopupProperty = DependencyProperty.Register(
            nameof(TrayPopup), typeof(UIElement), typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(null, (d, e) => ((TaskbarIcon)d).TrayPopupResolved.Child = (UIElement)e.NewValue));

        public static readonly RoutedEvent PreviewTrayPopupOpenEvent = EventManager.RegisterRoutedEvent(
            nameof(PreviewTrayPopupOpen), RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public TaskbarIcon()
        {
            TrayPopupResolved = new Popup { Placement = PlacementMode.Mouse, StaysOpen = false };
            // the popup is this element's logical child, so the popup content inherits data context and resources
            AddLogicalChild(TrayPopupResolved);
        }

        public UIElement TrayPopup
        {
            get => (UIElement)GetValue(TrayPopupProperty);
            set => SetValue(TrayPopupProperty, value);
        }

        public Popup TrayPopupResolved { get; }

        public event RoutedEventHandler PreviewTrayPopupOpen
        {
            add => AddHandler(PreviewTrayPopupOpenEvent, value);
            remove => RemoveHandler(PreviewTrayPopupOpenEvent, value);
        }

        protected override IEnumerator LogicalChildren => new[] { TrayPopupResolved }.GetEnumerator();
    }
}
