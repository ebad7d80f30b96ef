/*
 * Collects resolution, stress level and fullscreen choices, then opens the GPU stress window
 * modally with them and the duration handed in by the caller. Combo box indexes map to fixed
 * resolutions and levels, with 1920x1080 and Medium as both the defaults and the fallbacks for any
 * other index. This window hides while the stress window runs and closes when it returns. If
 * anything in that step throws, a warning is shown and the window closes.
 */
using CpuTool.Tools.GpuStress;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CpuTool
{
    public partial class GpuStressOptionsWindow : Window
    {
        private readonly MainWindow mainWindow;
        /// <summary>
        /// A negative value means no time limit and is shown as ∞.
        /// </summary>
        private readonly int durationSeconds;

        public GpuStressOptionsWindow(MainWindow window, int selectedDurationSeconds)
        {
            InitializeComponent();

            // Default values.
            ResolutionComboBox.SelectedIndex = 1; // 1920x1080
            StressLevelComboBox.SelectedIndex = 1; // Medium

            // The main window reference is stored but not used.
            mainWindow = window;
            durationSeconds = selectedDurationSeconds;

            DurationTextBlock.Text = durationSeconds < 0
                ? "Selected Duration Time: ∞"
                : $"Selected Duration Time: {durationSeconds}s";
        }

        private void StressLevelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can run before the warning border exists, so it returns early in that
            // case.
            if (ExtremeWarningBorder == null)
                return;

            // Index 3 maps to Extreme in GetSelectedStressLevel, so the warning shows only for
            // that level.
            ExtremeWarningBorder.Visibility =
                StressLevelComboBox.SelectedIndex == 3
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            GetSelectedResolution(out int renderWidth, out int renderHeight);

            GpuStressLevel stressLevel =
                GetSelectedStressLevel();

            bool fullscreen =
                FullscreenCheckBox.IsChecked ?? false;

            // Any exception thrown while creating or running the stress window lands in the catch
            // below, whatever its cause.
            try
            {
                // The sensor providers return empty maps, so the stress window gets no sensor
                // data from here.
                GpuStressWindow gpuStressWindow = new GpuStressWindow(
                    renderWidth,
                    renderHeight,
                    stressLevel,
                    fullscreen,
                    durationSeconds,

                    gpuSensorProvider: () =>
                        new Dictionary<string, double>(),

                    cpuSensorProvider: () =>
                        new Dictionary<string, double>()
                );

                gpuStressWindow.Owner = this;

                // Hiding instead of closing keeps this window alive as the owner while the stress
                // window runs modally.
                Hide();

                gpuStressWindow.ShowDialog();

                Close();
            }
            catch
            {
                MessageBox.Show(
                    "GPU Stress Test cannot be started.\n\n" +
                    "DirectX 11 compatible graphics card and driver are required.\n\n" +
                    "Monitoring functions may still work correctly.",
                    "GPU Stress Test",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                Close();
            }
        }

        private void GetSelectedResolution(
            out int width,
            out int height)
        {
            // These defaults also cover index -1 and any index outside 0 to 3.
            width = 1920;
            height = 1080;

            switch (ResolutionComboBox.SelectedIndex)
            {
                case 0:
                    width = 1280;
                    height = 720;
                    break;

                case 1:
                    width = 1920;
                    height = 1080;
                    break;

                case 2:
                    width = 2560;
                    height = 1440;
                    break;

                case 3:
                    width = 3840;
                    height = 2160;
                    break;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private GpuStressLevel GetSelectedStressLevel()
        {
            switch (StressLevelComboBox.SelectedIndex)
            {
                case 0: return GpuStressLevel.Low;
                case 1: return GpuStressLevel.Medium;
                case 2: return GpuStressLevel.High;
                case 3: return GpuStressLevel.Extreme;

                // An unknown or missing selection falls back to Medium, the same as the default.
                default:
                    return GpuStressLevel.Medium;
            }
        }
    }
}
