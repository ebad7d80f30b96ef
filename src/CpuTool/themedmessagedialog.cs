/*
 * A modal message dialog with caller-supplied title, message and confirm text, and an optional
 * cancel button. Callers show it with ShowDialog and then read Confirmed.
 */
using System.Windows;

namespace CpuTool
{
    public partial class ThemedMessageDialog : Window
    {
        /// <summary>
        /// Only the confirm button sets this to true; closing the window any other way leaves it
        /// false.
        /// </summary>
        public bool Confirmed { get; private set; }

        public ThemedMessageDialog(
            string title,
            string message,
            string confirmText = "START",
            bool showCancelButton = true)
        {
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;
            ConfirmButton.Content = confirmText;

            CancelButton.Visibility = showCancelButton
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Cancel göstərilməyəndə OK düyməsini ortalamaq üçün
            if (!showCancelButton)
            {
                ConfirmButton.Margin = new Thickness(0);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            Close();
        }
    }
}
