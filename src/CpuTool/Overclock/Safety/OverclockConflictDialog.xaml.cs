/*
 * Modal window that shows only the lines for conflicting settings and records which of three
 * buttons was chosen. Each button sets Decision, then sets DialogResult and closes the window.
 * Closing without a button falls back to keeping the current settings.
 */
using System.Windows;

namespace CpuTool.Overclock.Safety
{
    public partial class OverclockConflictDialog : Window
    {
        /// <summary>
        /// Callers read this after ShowDialog returns. OnClosed has already run by then, so the
        /// value is never None.
        /// </summary>
        internal OverclockConflictDecision Decision { get; private set; }

        /// <summary>
        /// Each conflict line is collapsed when its flag is false. A result with only
        /// MemoryClockChanged set therefore shows just the memory line.
        /// </summary>
        internal OverclockConflictDialog(OverclockConflictResult conflict)
        {
            InitializeComponent();

            CoreClockConflictText.Visibility = conflict.CoreClockChanged
                ? Visibility.Visible
                : Visibility.Collapsed;

            MemoryClockConflictText.Visibility = conflict.MemoryClockChanged
                ? Visibility.Visible
                : Visibility.Collapsed;

            VoltageConflictText.Visibility = conflict.VoltageChanged
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void RestoreDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = OverclockConflictDecision.RestoreDefaults;
            // Setting DialogResult requires the window to have been opened with ShowDialog, and it
            // makes ShowDialog return true.
            DialogResult = true;
            Close();
        }

        private void KeepCurrentSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = OverclockConflictDecision.KeepCurrentSettings;
            DialogResult = true;
            Close();
        }

        private void KeepCurrentSettingsAndSuppressButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = OverclockConflictDecision.KeepCurrentSettingsAndSuppressWarning;
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Closing from the title bar or with Alt+F4 sets no decision. When Decision still
            // equals None here, it is mapped to KeepCurrentSettings, so the settings stay
            // untouched by default.
            if (Decision == OverclockConflictDecision.None)
            {
                Decision = OverclockConflictDecision.KeepCurrentSettings;
            }

            base.OnClosed(e);
        }
    }
}
