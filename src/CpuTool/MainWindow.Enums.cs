/*
 * Declares private enums nested in the partial window class for fan control mode, overclocking GPU
 * vendor and the active side panel.
 */
using System.Windows;

namespace CpuTool;

public partial class MainWindow : Window
{
    private enum FanControlMode
    {
        Auto,
        Manual,
        Curve
    }

    private enum OverclockGpuVendor
    {
        None,
        Nvidia,
        Amd
    }

    private enum SidePanelMode
    {
        /// <summary>
        /// As the first member, None is the zero value, so an unassigned SidePanelMode field starts
        /// as None.
        /// </summary>
        None,
        CoreUsage,
        Overclock,
        Benchmark,
        StressTest,
        FanControl
    }
}
