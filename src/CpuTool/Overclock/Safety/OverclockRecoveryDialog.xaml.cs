/*
 * Modal window asking whether to keep the current settings or restore the defaults. Either button
 * records the choice and closes the window with DialogResult true.
 */
using System.Windows;

namespace CpuTool.Overclock.Safety
{
    public partial class OverclockRecoveryDialog : Window
    {
        internal OverclockRecoveryDecision Decision { get; private set; }

        internal OverclockRecoveryDialog()
        {
            InitializeComponent();
        }

        private void KeepCurrentSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = OverclockRecoveryDecision.KeepCurrentSettings;
            DialogResult = true;
            Close();
        }

        private void RestoreDefaultSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            Decision = OverclockRecoveryDecision.RestoreDefaultSettings;
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // A close without a button click leaves no choice recorded, and that case is treated
            // as keeping the current settings.
            if (Decision == OverclockRecoveryDecision.None)
            {
                Decision = OverclockRecoveryDecision.KeepCurrentSettings;
            }

            base.OnClosed(e);
        }
    }
}
