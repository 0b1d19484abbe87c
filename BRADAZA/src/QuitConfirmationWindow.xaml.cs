/*
 * Asks before quitting: ShowDialog gives true only when Quit is pressed; Cancel or closing the
 * window gives false.
 */
using System.Windows;

namespace BRADAZA
{
    public partial class QuitConfirmationWindow : Window
    {
        public QuitConfirmationWindow()
        {
            InitializeComponent();
        }

        private void OnQuit(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
