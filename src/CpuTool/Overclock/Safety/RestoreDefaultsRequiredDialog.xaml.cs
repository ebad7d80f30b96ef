/*
 * Modal confirmation window. RestoreDefaultsRequested and DialogResult are both true only when the
 * restore button is pressed.
 */
using System.Windows;

namespace CpuTool.Overclock.Safety
{
    public partial class RestoreDefaultsRequiredDialog : Window
    {
        /// <summary>
        /// Stays false for Cancel and for a title-bar close, because only the restore handler sets
        /// it.
        /// </summary>
        internal bool RestoreDefaultsRequested { get; private set; }

        internal RestoreDefaultsRequiredDialog()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RestoreDefaultsRequested = false;
            DialogResult = false;
            Close();
        }

        private void RestoreDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            RestoreDefaultsRequested = true;
            DialogResult = true;
            Close();
        }
    }
}
