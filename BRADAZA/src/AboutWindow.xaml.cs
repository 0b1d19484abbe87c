/*
 * Shows the product name and the file version of the running assembly.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace BRADAZA
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            txtVersion.Text = "Version " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
