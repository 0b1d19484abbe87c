/*
 * View of the welcome page (WelcomeViewModel), shown while the start page is chosen.
 */
using System.Windows.Controls;

namespace BRADAZA.UserControls
{
    public partial class WelcomeControl : UserControl
    {
        public WelcomeControl()
        {
            InitializeComponent();
        }
    }
}
