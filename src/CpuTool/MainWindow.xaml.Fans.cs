/*
 * Runs the motherboard fan channels from a timer. Each tick first refreshes the fan hardware, then
 * updates each channel's RPM and mode labels. The curve toggle is enabled only while the channel's
 * temperature source can be read, and channels in curve mode get their curve speed applied. The
 * GPU fan's RPM and mode are copied into its collapsed labels. The default button puts the GPU fan
 * controls and every board channel back to Auto and hands control to the hardware. It sets
 * _updatingFanControlMode and _loadingBoardFanState only around changes made in code, then saves
 * the state.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Text.Json;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using LibreHardwareMonitor.Hardware;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        #region Start Fans

        /// <summary>
        /// Does nothing unless the channel's curve toggle is on and its temperature source gives a
        /// reading. Otherwise it sends BoardCurveSpeed's percentage to the hardware and swallows
        /// any error, so one failing channel does not break the tick loop.
        /// </summary>
        private void ApplyBoardFanCurve(BoardFanChannel ch)
        {
            if (ch.Curve is not ToggleButton curve || curve.IsChecked != true)
                return;

            double? tempNullable = ReadBoardFanTemperature(ch.TemperatureSourceKey);
            if (tempNullable == null)
                return;

            float temp = (float)tempNullable.Value;
            float pct = BoardCurveSpeed(ch, temp);

            try
            {
                ch.Control.Control?.SetSoftware(pct);
                // The label is updated only if SetSoftware does not throw.
                ch.SpeedText.Text = $"{pct:0}%";
            }
            catch { /* ignore */ }
        }


        private void BoardFanTimer_Tick(object? sender, EventArgs e)
        {
            // Returns until the board fans are initialized.
            if (!_boardFansInitialized) return;

            // The hardware is updated before any values are read, so the labels below show this
            // tick's readings.
            foreach (var hardware in AllFanHardware())
                hardware.Update();

            foreach (var ch in _boardFanChannels)
            {
                // A null reading shows "-- RPM", and 1234.6 shows "1235 RPM". The Replace removes
                // the suffix, giving for example "RPM: 1235 | Control: 60%".
                string rpmText = ch.Fan?.Value is { } rpm ? $"{rpm:0} RPM" : "-- RPM";
                ch.HeaderRpmText.Text = rpmText;
                ch.RpmText.Text = $"RPM: {rpmText.Replace(" RPM", "")} | Control: {ch.Control.Value:0}%";

                // Curve wins over Auto; when neither toggle is on, the label shows Manual.
                ch.HeaderModeText.Text =
                    ch.Curve is ToggleButton curveBtn && curveBtn.IsChecked == true ? "Curve" :
                    ch.Auto is ToggleButton autoBtn && autoBtn.IsChecked == true ? "Auto" :
                    "Manual";

                // Only "CASE FAN" channels rebuild their list of temperature sources on every
                // tick.
                if (BoardFanKind(ch.Control.Name) == "CASE FAN")
                    RefreshBoardFanTemperatureSources(ch);

                // The curve toggle is disabled while its source reads null, the same case in which
                // ApplyBoardFanCurve returns early.
                if (ch.Curve is ToggleButton curve)
                    curve.IsEnabled = ReadBoardFanTemperature(ch.TemperatureSourceKey) != null;

                if (ch.Curve is ToggleButton curveBtn2 && curveBtn2.IsChecked == true)
                {
                    ApplyBoardFanCurve(ch);
                }
            }

            if (GpuFanCollapsedRpmText is not null)
            {
                // An empty or whitespace RPM string shows as "0 RPM".
                GpuFanCollapsedRpmText.Text =
                    string.IsNullOrWhiteSpace(gpuFanRpm)
                        ? "0 RPM"
                        : gpuFanRpm;
            }

            if (GpuFanCollapsedModeText is not null)
            {
                GpuFanCollapsedModeText.Text =
                    FanCurveCheckBox.IsChecked == true
                        ? "Curve"
                        : FanAutoCheckBox.IsChecked == true
                            ? "Auto"
                            : "Manual";
            }
        }

        /// <summary>
        /// Gives each channel back to its default control. Errors are caught per channel, so the
        /// remaining channels are still restored.
        /// </summary>
        private void RestoreBoardFansAuto()
        {
            foreach (var ch in _boardFanChannels)
            {
                try { ch.Control.Control?.SetDefault(); } catch { }
            }
        }

        private void FanControlDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            // _updatingFanControlMode is true only across these two checkbox assignments, marking
            // them as changes made in code.
            _updatingFanControlMode = true;
            FanAutoCheckBox.IsChecked = true;
            FanCurveCheckBox.IsChecked = false;
            _updatingFanControlMode = false;

            _fanControlMode = FanControlMode.Auto;
            _lastAppliedFanCurveSpeed = -1;

            FanSpeedSlider.IsEnabled = false;
            FanSpeedValueText.Text = "Auto";

            if (GpuFanCollapsedModeText is not null)
                GpuFanCollapsedModeText.Text = "Auto";

            UpdateFanControlModeVisuals();
            RestoreSavedFanControlMode();
            SaveCurrentFanControlState();

            // The flag is cleared in finally, so it is reset even if a channel throws, and
            // SaveBoardFanStates runs only after it is cleared.
            _loadingBoardFanState = true;

            try
            {
                foreach (var ch in _boardFanChannels)
                {
                    // Every channel gets the same seven curve points, rising from 20% to 100%.
                    ch.Speeds = new[] { 20, 30, 40, 55, 70, 85, 100 };

                    ch.TemperatureSourceKey = "CPU";
                    RefreshBoardFanTemperatureSources(ch);

                    ch.Slider.Value = 100;
                    ch.ManualInput.Text = "100";
                    ((ToggleButton)ch.Curve).IsChecked = false;
                    ((ToggleButton)ch.Auto).IsChecked = true;
                    ch.Slider.IsEnabled = false;
                    ch.ManualInput.IsEnabled = false;
                    ch.Canvas.IsEnabled = false;
                    ch.SpeedText.Text = "Auto";
                    ch.HeaderModeText.Text = "Auto";

                    // Each channel has its own try, so one hardware failure does not stop the loop
                    // or the curve redraw.
                    try { ch.Control.Control?.SetDefault(); } catch { }

                    RenderBoardFanCurve(ch);
                }
            }
            finally
            {
                _loadingBoardFanState = false;
            }

            SaveBoardFanStates();
        }

        private void ToggleFanControlPanelButton_Click(object sender, RoutedEventArgs e)
        {
            // Board fan control is initialized before the panel is shown.
            InitializeBoardFanControl();
            SetSidePanel(SidePanelMode.FanControl);
        }

        #endregion End Fans
    }
}
