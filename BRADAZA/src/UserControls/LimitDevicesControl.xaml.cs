/*
 * View of the device-limit page: Close calls the LimitDevicesViewModel it is bound to.
 */
using BRADAZA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace BRADAZA.UserControls
{
    public partial class LimitDevicesControl : UserControl
    {
        public LimitDevicesControl()
        {
            InitializeComponent();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            (DataContext as LimitDevicesViewModel)?.OnCloseClick();
        }
    }
}
