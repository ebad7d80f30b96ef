/*
 * Switches the side panel to the stress-test view when its toggle button is clicked, using the
 * shared SetSidePanel method.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        #region Start UI: Stress

        private void ToggleStressTestPanelButton_Click(object sender, RoutedEventArgs e)
        {
            SetSidePanel(SidePanelMode.StressTest);
        }

        #endregion End UI: Stress
    }
}
