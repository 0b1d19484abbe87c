/*
 * View of the page shown while login is in progress (LoginProcessViewModel).
 */
using System.Windows.Controls;

namespace BRADAZA.UserControls
{
    public partial class LoginProcessControl : UserControl
    {
        public LoginProcessControl()
        {
            InitializeComponent();
        }
    }
}
