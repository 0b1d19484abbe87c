/*
 * View of the login page: its buttons call the LoginViewModel it is bound to.
 */
using BRADAZA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace BRADAZA.UserControls
{
    public partial class LoginControl : UserControl
    {
        public LoginControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each click handler forwards to the bound LoginViewModel; if the DataContext is null or
        /// another type, the click does nothing.
        /// </summary>
        private void OnAdminLogin(object sender, RoutedEventArgs e)
        {
            (DataContext as LoginViewModel)?.OnAdminLogin();
        }

        /// <summary>
        /// Member login follows the same forwarding, separate from the admin path above.
        /// </summary>
        private void OnMemberLogin(object sender, RoutedEventArgs e)
        {
            (DataContext as LoginViewModel)?.OnMemberLogin();
        }

        /// <summary>
        /// The help link is handled by the view model too.
        /// </summary>
        private void OnHelpLinkClick(object sender, RoutedEventArgs e)
        {
            (DataContext as LoginViewModel)?.OnHelpLinkClick();
        }
    }
}
