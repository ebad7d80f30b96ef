/*
 * Loads GPU overclock values from the NVIDIA or AMD control objects into the window's sliders and
 * labels, applies or resets them, and also switches the side panels and the fan control mode. On
 * Apply, each value is taken from its focused text box or its slider, a session-in-progress marker
 * is saved, the vendor-specific writes run, and then every control is reloaded from the driver
 * before the marker is cleared. Reset restores the defaults and reloads the controls in the same
 * way. The shared flag _hdtexVfModeActive records whether a saved V/F curve is believed to be in
 * effect: RestoreVfUiState sets it by comparing the saved state file with the live curve, and
 * UpdateCoreVfModeIndicator displays it. When the default AMD clock can be read, the clock is
 * shown as an offset from that default, and Apply adds the default back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Drawing.Imaging;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseButton = System.Windows.Input.MouseButton;
using TextBox = System.Windows.Controls.TextBox;
using CpuTool.Overclock.Safety;
using CpuTool.Overclock.OC;
using CpuTool.Overclock.OC.Nvidia;

namespace CpuTool
{
    /// <summary>
    /// MainWindow.xaml etkileşim mantığı
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Recomputes _hdtexVfModeActive from the saved V/F UI state file. The flag starts false
        /// and becomes true only when the saved points still match the live NVIDIA curve. The
        /// finally block refreshes the indicator on every path, including the early returns and the
        /// read or parse failures swallowed by the catch.
        /// </summary>
        private void RestoreVfUiState()
        {
            _hdtexVfModeActive = false;
            try
            {
                // Only an NVIDIA GPU with a control object and an existing state file can restore
                // the mode; in every other case the flag stays false.
                if (_activeOverclockGpuVendor != OverclockGpuVendor.Nvidia ||
                    _nvidiaGpuControl == null ||
                    !File.Exists(VfUiStatePath))
                {
                    return;
                }

                var json = File.ReadAllText(VfUiStatePath);
                var state = JsonSerializer.Deserialize<SavedVfUiState>(json);
                // Rejects state saved for another GPU configuration (the identity strings are
                // compared ordinally), empty voltage or frequency arrays, or arrays of different
                // lengths. It also gives up when the live curve cannot be read or has no points.
                if (state == null ||
                    string.IsNullOrWhiteSpace(state.Gpu) ||
                    !string.Equals(state.Gpu, GetCurrentGpuConfigurationIdentity(), StringComparison.Ordinal) ||
                    state.Voltages == null ||
                    state.Frequencies == null ||
                    state.Voltages.Length == 0 ||
                    state.Voltages.Length != state.Frequencies.Length ||
                    !_nvidiaGpuControl.TryGetVfCurve(out var points, out _) ||
                    points.Length == 0)
                {
                    return;
                }

                // Maps each voltage in millivolts to every effective frequency at that voltage
                // (base plus offset). Grouping first means a repeated voltage gives several
                // candidates instead of a duplicate-key exception.
                var currentCurve = points
                    .GroupBy(p => p.VoltageMillivolts)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(p => p.FrequencyMHz + p.FrequencyOffsetMHz).ToArray());

                int matches = 0;
                for (int i = 0; i < state.Voltages.Length; i++)
                {
                    // A saved point matches when its voltage exists in the live curve and any
                    // effective frequency there lies within 2 MHz of the saved one. The cast makes
                    // the subtraction run in 64-bit arithmetic.
                    if (currentCurve.TryGetValue(state.Voltages[i], out var freqs) &&
                        freqs.Any(f => Math.Abs((long)f - state.Frequencies[i]) <= 2))
                    {
                        matches++;
                    }
                }

                // At least 95% of the saved points must match, rounded up. For 40 points,
                // ceil(38.0) gives 38 required matches; for 10 points, ceil(9.5) gives 10, so
                // every point must match.
                _hdtexVfModeActive = matches >= Math.Ceiling(state.Voltages.Length * 0.95);
            }
            catch (Exception)
            {
                // Ignore corrupted UI state.
            }
            finally
            {
                UpdateCoreVfModeIndicator();
            }
        }

        /// <summary>
        /// Shows the V/F flag in the core and voltage labels and input boxes. It forces the flag to
        /// false when the vendor is not NVIDIA or there is no control object, so callers can invoke
        /// it at any time. Each element is null-checked, so it also runs before the XAML elements
        /// exist.
        /// </summary>
        private void UpdateCoreVfModeIndicator()
        {
            if (_activeOverclockGpuVendor != OverclockGpuVendor.Nvidia || _nvidiaGpuControl == null)
            {
                _hdtexVfModeActive = false;
            }


            if (CoreClockVfWarningText != null)
                CoreClockVfWarningText.Visibility = _hdtexVfModeActive ? Visibility.Visible : Visibility.Collapsed;

            // Keep the value color normal so users can still read current clocks.
            if (CoreClockVfActiveText != null)
                CoreClockVfActiveText.Visibility = Visibility.Collapsed;
            if (VoltageVfActiveText != null)
                VoltageVfActiveText.Visibility = Visibility.Collapsed;
            if (VoltageVfWarningText != null)
                VoltageVfWarningText.Visibility = _hdtexVfModeActive ? Visibility.Visible : Visibility.Collapsed;

            if (CoreClockValueText != null && CoreClockSlider != null)
            {
                // In V/F mode the core label shows a fixed text instead of the offset. Otherwise
                // the slider value is rounded and given an explicit sign: 75.4 becomes "+75 MHz",
                // -30 becomes "-30 MHz" and 0 becomes "0 MHz".
                CoreClockValueText.Text = _hdtexVfModeActive
                    ? "Voltage Settings Active"
                    : $"{(int)Math.Round(CoreClockSlider.Value):+#;-#;0} MHz";
                CoreClockValueText.Opacity = 1.0;
            }

            if (VoltageValueText != null && VoltageSlider != null)
            {
                // Outside V/F mode on AMD, this method leaves the voltage label's text unchanged;
                // only NVIDIA gets the signed number, which has no unit.
                if (_hdtexVfModeActive)
                    VoltageValueText.Text = "Voltage Settings Active";
                else if (_activeOverclockGpuVendor == OverclockGpuVendor.Nvidia)
                    VoltageValueText.Text = $"{(int)Math.Round(VoltageSlider.Value):+#;-#;0}";

                VoltageValueText.Opacity = 1.0;
            }

            // While V/F mode is active, the input boxes are dimmed to half opacity but remain
            // enabled.
            if (CoreClockInputTextBox != null)
                CoreClockInputTextBox.Opacity = _hdtexVfModeActive ? 0.5 : 1.0;
            if (VoltageInputTextBox != null)
                VoltageInputTextBox.Opacity = _hdtexVfModeActive ? 0.5 : 1.0;
        }

        /// <summary>
        /// The slider is disabled first and enabled again only if the offset range can be read, so
        /// a failed read leaves it locked with "N/A". In V/F mode the slider, box and label show 0
        /// instead of the driver's current offset.
        /// </summary>
        private void LoadNvidiaCoreClock()
        {
            if (_nvidiaGpuControl == null)
            {
                CoreClockSlider.IsEnabled = false;
                CoreClockValueText.Text = "N/A";
                return;
            }

            CoreClockSlider.IsEnabled = false;

            if (_nvidiaGpuControl.TryGetCoreOffsetRange(out int currentOffset, out int minOffset, out int maxOffset, out _))
            {
                CoreClockSlider.Minimum = minOffset;
                CoreClockSlider.Maximum = maxOffset;
                var displayedOffset = _hdtexVfModeActive ? 0 : currentOffset;
                CoreClockSlider.Value = displayedOffset;
                CoreClockInputTextBox.Text = displayedOffset.ToString();
                CoreClockSlider.IsEnabled = true;
                CoreClockValueText.Text = $"{displayedOffset:+#;-#;0} MHz";
                UpdateCoreVfModeIndicator();
            }
            else
            {
                CoreClockValueText.Text = "N/A";
            }
        }

        /// <summary>
        /// Only an NVIDIA GPU with a control object goes through the conflict detector; every other
        /// case returns a default-constructed result.
        /// </summary>
        private OverclockConflictResult CheckCurrentOverclockConflict()
        {
            return _activeOverclockGpuVendor == OverclockGpuVendor.Nvidia && _nvidiaGpuControl != null
                ? _overclockConflictDetector.CheckNvidia(_nvidiaGpuControl)
                : new OverclockConflictResult();
        }

        /// <summary>
        /// When the default clock is known, the slider shows offsets from it. For example, with a
        /// default of 2500, a range of 500..3000 and a current value of 2600, the slider spans
        /// -2000..+500 and sits at +100. ApplyOverclockSettings reverses this by adding the default
        /// back.
        /// </summary>
        private void LoadAmdCoreClock()
        {
            CoreClockSlider.IsEnabled = false;

            if (_amdGpuControl == null || !_amdGpuControl.SupportsCoreTuning)
            {
                CoreClockValueText.Text = "N/A";
                return;
            }

            if (!_amdGpuControl.TryGetCoreMaxFrequencyRange(out int currentFrequency, out int minFrequency, out int maxFrequency, out _))
            {
                CoreClockValueText.Text = "N/A";
                return;
            }

            if (_amdGpuControl.TryGetDefaultCoreFrequency(out int defaultFrequency))
            {
                int currentOffset = currentFrequency - defaultFrequency;
                int minOffset = minFrequency - defaultFrequency;
                int maxOffset = maxFrequency - defaultFrequency;

                CoreClockSlider.Minimum = minOffset;
                CoreClockSlider.Maximum = maxOffset;
                CoreClockSlider.Value = currentOffset;
                CoreClockSlider.IsEnabled = true;
                CoreClockValueText.Text = $"{currentOffset:+#;-#;0} MHz";
                return;
            }

            // Without a default frequency the slider uses absolute MHz, and the label has no sign.
            // Apply then sends the slider value unchanged.
            CoreClockSlider.Minimum = minFrequency;
            CoreClockSlider.Maximum = maxFrequency;
            CoreClockSlider.Value = currentFrequency;
            CoreClockSlider.IsEnabled = true;
            CoreClockValueText.Text = $"{currentFrequency} MHz";
        }

        /// <summary>
        /// The finally block clears the flag even if a loader throws. Vendors other than NVIDIA and
        /// AMD leave the memory controls as they are.
        /// </summary>
        private void LoadMemoryClockValues()
        {
            // Programmatic initialization must not trigger auto-apply logic
            _isUpdatingOverclockControls = true;
            try
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        LoadNvidiaMemoryClock();
                        break;

                    case OverclockGpuVendor.Amd:
                        LoadAmdMemoryClock();
                        break;
                }
            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }

        /// <summary>
        /// Returns without touching any control when there is no NVIDIA control object. If the
        /// range read fails, the slider stays disabled and the label keeps its previous text.
        /// </summary>
        private void LoadNvidiaMemoryClock()
        {
            if (_nvidiaGpuControl == null) return;

            MemoryClockSlider.IsEnabled = false;

            // Read the offset value from the driver instead of the Current frequency; the offset is constant and usable.
            if (_nvidiaGpuControl.TryGetMemoryOffsetRange(out int currentOffset, out int minOffset, out int maxOffset, out _))
            {
                MemoryClockSlider.Minimum = minOffset;
                MemoryClockSlider.Maximum = maxOffset;
                MemoryClockSlider.Value = currentOffset;
                MemoryClockInputTextBox.Text = currentOffset.ToString();
                MemoryClockSlider.IsEnabled = true;
                MemoryClockValueText.Text = $"{currentOffset:+#;-#;0} MHz";
            }
        }

        /// <summary>
        /// Works like LoadAmdCoreClock for VRAM. For example, with a default of 1000, a range of
        /// 900..1200 and a current value of 1100, the slider spans -100..+200 at +100, and the
        /// label reads "+100 MHz".
        /// </summary>
        private void LoadAmdMemoryClock()
        {
            MemoryClockSlider.IsEnabled = false;

            if (_amdGpuControl == null || !_amdGpuControl.SupportsMemoryTuning)
            {
                MemoryClockValueText.Text = "N/A";
                return;
            }

            if (!_amdGpuControl.TryGetMemoryMaxFrequencyRange(out int currentFrequency, out int minFrequency, out int maxFrequency, out _))
            {
                MemoryClockValueText.Text = "N/A";
                return;
            }

            // Show the VRAM range as an offset so the slider direction matches other clock controls.
            if (_amdGpuControl.TryGetDefaultMemoryFrequency(out int defaultFrequency))
            {
                int currentOffset = currentFrequency - defaultFrequency;
                int minOffset = minFrequency - defaultFrequency;
                int maxOffset = maxFrequency - defaultFrequency;

                MemoryClockSlider.Minimum = minOffset;
                MemoryClockSlider.Maximum = maxOffset;
                MemoryClockSlider.Value = currentOffset;
                MemoryClockSlider.IsEnabled = true;
                MemoryClockValueText.Text = $"{currentOffset:+#;-#;0} MHz";
                return;
            }

            MemoryClockSlider.Minimum = minFrequency;
            MemoryClockSlider.Maximum = maxFrequency;
            MemoryClockSlider.Value = currentFrequency;
            MemoryClockSlider.IsEnabled = true;
            MemoryClockValueText.Text = $"{currentFrequency} MHz";
        }

        /// <summary>
        /// Picks the power-limit loader for the active vendor. Unlike LoadMemoryClockValues, it
        /// does not raise _isUpdatingOverclockControls.
        /// </summary>
        private void LoadPowerLimitValues()
        {
            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    LoadNvidiaPowerLimit();
                    break;

                case OverclockGpuVendor.Amd:
                    LoadAmdPowerLimit();
                    break;
            }
        }

        /// <summary>
        /// NVIDIA limits are unsigned values labelled in watts. The slider stays disabled if the
        /// read fails.
        /// </summary>
        private void LoadNvidiaPowerLimit()
        {
            if (_nvidiaGpuControl is null)
            {
                return;
            }

            PowerLimitSlider.IsEnabled = false;

            if (_nvidiaGpuControl.TryGetPowerLimit(out uint current, out uint minimum, out uint maximum, out _))
            {
                PowerLimitSlider.Minimum = minimum;
                PowerLimitSlider.Maximum = maximum;
                PowerLimitSlider.Value = current;
                PowerLimitSlider.IsEnabled = true;
                PowerLimitValueText.Text = $"{current} W";
            }
        }

        /// <summary>
        /// Whether the slider is enabled depends only on SupportsPowerTuning, not on whether the
        /// range read succeeds. The AMD range is a signed percentage, so -10 is shown as "-10%" and
        /// 15 as "+15%".
        /// </summary>
        private void LoadAmdPowerLimit()
        {
            PowerLimitSlider.IsEnabled = _amdGpuControl?.SupportsPowerTuning ?? false;

            if (_amdGpuControl == null)
            {
                return;
            }

            if (_amdGpuControl.TryGetPowerLimitRange(out int currentPercent, out int minimumPercent, out int maximumPercent, out _))
            {
                PowerLimitSlider.Minimum = minimumPercent;
                PowerLimitSlider.Maximum = maximumPercent;
                PowerLimitSlider.Value = currentPercent;
                PowerLimitValueText.Text = $"{currentPercent:+#;-#;0}%";
            }
        }

        /// <summary>
        /// Selecting the panel that is already open closes it by switching to None. All five panels
        /// are animated on each call: the chosen one opens to its fixed width and every other one
        /// goes to 0.
        /// </summary>
        private void SetSidePanel(SidePanelMode mode)
        {
            if (activeSidePanel == mode)
            {
                mode = SidePanelMode.None;
            }

            activeSidePanel = mode;
            AnimatePanelWidth(CoreUsagePanel, activeSidePanel == SidePanelMode.CoreUsage ? 330 : 0);
            AnimatePanelWidth(OverclockPanel, activeSidePanel == SidePanelMode.Overclock ? 320 : 0);
            AnimatePanelWidth(BenchmarksPanel, activeSidePanel == SidePanelMode.Benchmark ? 260 : 0);
            AnimatePanelWidth(StressTestPanel, activeSidePanel == SidePanelMode.StressTest ? 300 : 0);
            AnimatePanelWidth(FanControlPanel, activeSidePanel == SidePanelMode.FanControl ? 320 : 0);
        }

        /// <summary>
        /// Opening sets the width at once and fades the opacity from 0 to 1 over 220 ms. Closing
        /// fades from the current opacity over 160 ms and sets the width to 0 only when the fade
        /// completes, then resets the local opacity to 1 for the next open. Both animations are
        /// cleared first so an older animation cannot hold its value over the new one.
        /// </summary>
        private void AnimatePanelWidth(FrameworkElement panel, double targetWidth)
        {
            // Let only the panel expand/collapse—avoid shifting other UI elements
            panel.BeginAnimation(FrameworkElement.WidthProperty, null);
            panel.BeginAnimation(UIElement.OpacityProperty, null);

            if (targetWidth > 0)
            {
                panel.Width = targetWidth;
                panel.Opacity = 0;

                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(220),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                panel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                var fadeOut = new DoubleAnimation
                {
                    From = panel.Opacity,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(160),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };

                fadeOut.Completed += (_, _) =>
                {
                    panel.Width = 0;
                    panel.Opacity = 1;
                };

                panel.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// NVIDIA restores its initial state in a single call. AMD restores core, memory, voltage
        /// and power in that order and stops at the first failure, so later parts keep their
        /// current settings. Only a fully successful path clears the V/F state, reloads the
        /// controls and shows the confirmation.
        /// </summary>
        private void ResetOverclockButton_Click(object sender, RoutedEventArgs e)
        {
            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    if (_nvidiaGpuControl is null)
                        return;

                    if (!_nvidiaGpuControl.TryRestoreInitialState(out string? nvidiaError))
                    {
                        ShowOverclockError("Failed to restore the default NVIDIA settings.", nvidiaError);
                        return;
                    }
                    break;

                case OverclockGpuVendor.Amd:
                    if (_amdGpuControl is null)
                        return;

                    // A core or memory reset is skipped without an error when the default
                    // frequency cannot be read, because the && chain stops before the set call.
                    if (_amdGpuControl.SupportsCoreTuning &&
                        _amdGpuControl.TryGetDefaultCoreFrequency(out int defaultCoreFrequency) &&
                        !_amdGpuControl.TrySetCoreMaxFrequency(defaultCoreFrequency, out string? coreError))
                    {
                        ShowOverclockError("Failed to restore the default AMD core clock.", coreError);
                        return;
                    }

                    if (_amdGpuControl.SupportsMemoryTuning &&
                        _amdGpuControl.TryGetDefaultMemoryFrequency(out int defaultMemoryFrequency) &&
                        !_amdGpuControl.TrySetMemoryMaxFrequency(defaultMemoryFrequency, out string? memoryError))
                    {
                        ShowOverclockError("Failed to restore the default AMD memory clock.", memoryError);
                        return;
                    }

                    if (_amdGpuControl.SupportsVoltageTuning &&
                        !_amdGpuControl.TryRestoreDefaultVoltage(out string? voltageError))
                    {
                        ShowOverclockError("Failed to restore the default GPU voltage.", voltageError);
                        return;
                    }

                    // The power offset is reset to 0 only when 0 lies within the reported range.
                    // For example, a range of -20..+20 is reset, but a range of 10..50 is skipped.
                    if (_amdGpuControl.SupportsPowerTuning &&
                        _amdGpuControl.TryGetPowerLimitRange(out _, out int powerMin, out int powerMax, out _) &&
                        powerMin <= 0 && powerMax >= 0 &&
                        !_amdGpuControl.TrySetPowerLimit(0, out string? powerError))
                    {
                        ShowOverclockError("Failed to restore the default AMD power limit.", powerError);
                        return;
                    }

                    // The voltage slider and label are set to 0 locally before the AMD profile is
                    // saved, so the profile is written after the driver resets.
                    VoltageSlider.Value = 0;
                    VoltageValueText.Text = "0 mV";
                    SaveAmdClockProfile();
                    break;

                default:
                    ShowOverclockError("Failed to restore the settings.", "No supported GPU overclocking engine was detected.");
                    return;
            }

            // Reset does not invoke the Apply logic above, so clear the marker explicitly.
            _hdtexVfModeActive = false;
            // Deleting the saved file keeps a later RestoreVfUiState from turning the V/F mode
            // back on for this GPU.
            ClearSavedVfUiState();

            // The controls are reloaded from the driver first, and the indicator is updated last
            // because LoadNvidiaCoreClock reads the flag that was just cleared.
            LoadCoreClockValues();
            LoadMemoryClockValues();
            LoadVoltageValues();
            LoadPowerLimitValues();
            UpdateCoreVfModeIndicator();

            // After loading values, sync the text boxes and marker with the slider state.
            CoreClockInputTextBox.Text = ((int)Math.Round(CoreClockSlider.Value)).ToString();
            // Each box is set from its slider's rounded value so the box and slider agree after
            // the reload.
            MemoryClockInputTextBox.Text = ((int)Math.Round(MemoryClockSlider.Value)).ToString();
            VoltageInputTextBox.Text = ((int)Math.Round(VoltageSlider.Value)).ToString();
            PowerLimitInputTextBox.Text = ((int)Math.Round(PowerLimitSlider.Value)).ToString();

            new ThemedMessageDialog("HDTeX - Overclock", "Initial settings have been restored.", "OK", showCancelButton: false)
            {
                Owner = this
            }.ShowDialog();
        }

        /// <summary>
        /// The null checks cover calls made during XAML initialization. _updatingFanControlMode is
        /// raised while this method unchecks the curve box, so any change handler that checks the
        /// flag, including this one, returns early.
        /// </summary>
        private void FanAutoCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (FanSpeedSlider == null || FanSpeedValueText == null || FanCurveCheckBox == null)
                return;

            if (_updatingFanControlMode)
                return;

            bool isAuto = FanAutoCheckBox.IsChecked == true;

            if (isAuto)
            {
                _updatingFanControlMode = true;
                FanCurveCheckBox.IsChecked = false;
                _updatingFanControlMode = false;
                _fanControlMode = FanControlMode.Auto;
            }
            else
            {
                // When Auto is unchecked, the mode becomes Curve if the curve box is checked and
                // Manual otherwise. Only Manual pushes the slider's speed to the hardware right
                // away.
                _fanControlMode = FanCurveCheckBox.IsChecked == true
                    ? FanControlMode.Curve
                    : FanControlMode.Manual;
                if (_fanControlMode == FanControlMode.Manual)
                    ApplyManualFanSpeed();
            }
            FanSpeedSlider.IsEnabled = true;

            // Non-auto modes show the slider percentage and save the state here without asking the
            // driver to restore anything.
            if (!isAuto)
            {
                FanSpeedValueText.Text = $"{(int)Math.Round(FanSpeedSlider.Value)}%";
                UpdateFanControlModeVisuals();
                SaveCurrentFanControlState();
                return;
            }

            FanSpeedValueText.Text = "Auto";
            UpdateFanControlModeVisuals();

            // On NVIDIA the fan count is queried only while it is still zero. If it stays zero,
            // the restore call is skipped but the fan values are still reloaded. A failed restore
            // returns before the second visuals refresh and before the state is saved.
            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    if (_nvidiaGpuControl == null)
                        return;

                    if (_nvidiaGpuControl.FanCount == 0)
                        _nvidiaGpuControl.TryGetFanCount(out _, out _);

                    if (_nvidiaGpuControl.FanCount > 0 && !_nvidiaGpuControl.TryRestoreAllFansAuto(out string? nvidiaError))
                    {
                        ShowOverclockError("Failed to restore automatic fan control.", nvidiaError);
                        return;
                    }

                    LoadNvidiaFanValues();
                    break;

                case OverclockGpuVendor.Amd:
                    if (_amdGpuControl == null || !_amdGpuControl.SupportsFanTuning)
                        return;

                    if (!_amdGpuControl.TryRestoreDefaultFanControl(out string? amdError))
                    {
                        ShowOverclockError("Failed to restore automatic fan control.", amdError);
                        return;
                    }

                    LoadAmdFanValues();
                    break;
            }

            UpdateFanControlModeVisuals();
            SaveCurrentFanControlState();
        }

        /// <summary>
        /// The flag and the disabled button prevent a second Apply while one is running; the
        /// ShowDialog calls inside the apply process window messages while they are open. The
        /// finally block restores both even if the apply throws.
        /// </summary>
        private void ApplyOverclockButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isApplyingOverclock)
                return;

            _isApplyingOverclock = true;
            ApplyOverclockButton.IsEnabled = false;

            try
            {
                ApplyOverclockSettings();
            }
            finally
            {
                ApplyOverclockButton.IsEnabled = true;
                _isApplyingOverclock = false;
            }
        }

        /// <summary>
        /// Non-NVIDIA GPUs must first pass EnsureOverclockControlsUnlocked. The session marker is
        /// saved as in progress before any driver write and is cleared only at the end of a run
        /// that reaches the final reload, so every early return leaves it set on disk.
        /// </summary>
        private void ApplyOverclockSettings()
        {
            if (_activeOverclockGpuVendor != OverclockGpuVendor.Nvidia && !EnsureOverclockControlsUnlocked())
                return;

            _overclockSessionState.SessionInProgress = true;
            _overclockSessionState.GpuVendor = _activeOverclockGpuVendor.ToString();
            _overclockSessionState.GpuConfiguration = GetCurrentGpuConfigurationIdentity();
            _overclockSessionState.Save();
            if (_activeOverclockGpuVendor == OverclockGpuVendor.Nvidia)
                _nvidiaGpuControl?.SetSavedGpuConfiguration(_overclockSessionState.GpuConfiguration);

            // If a text box has focus, its value should be applied instead of the one on the slider.
            int voltageOffset = GetValueFromInputOrSlider(VoltageInputTextBox, VoltageSlider);
            int coreOffset = GetValueFromInputOrSlider(CoreClockInputTextBox, CoreClockSlider);
            int memoryOffset = GetValueFromInputOrSlider(MemoryClockInputTextBox, MemoryClockSlider);
            // On NVIDIA this value comes from a slider whose range is in watts, and it is cast to
            // uint when sent. On AMD it is a signed percentage.
            int powerLimitPercent = GetValueFromInputOrSlider(PowerLimitInputTextBox, PowerLimitSlider);

            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    if (_nvidiaGpuControl == null)
                        return;

                    // Keep Core Clock overrides from being applied when the slider is locked.
                    if (CoreClockSlider.IsEnabled && _vfCoreEdited)
                    {
                        // The core offset is sent only when the slider is enabled and
                        // _vfCoreEdited is set. An active V/F curve is reset first, so the offset
                        // is not applied on top of that curve. After success, the mode flag and
                        // the saved file are cleared.
                        if (_hdtexVfModeActive && !_nvidiaGpuControl.TryResetVfCurve(out string? resetError))
                        {
                            ShowOverclockError("Failed to reset Voltage Settings.", resetError);
                            return;
                        }

                        if (!_nvidiaGpuControl.TrySetCoreOffset(coreOffset, out string? coreError))
                        {
                            ShowOverclockError("Failed to apply Core Clock.", coreError);
                            return;
                        }
                        _hdtexVfModeActive = false;
                        ClearSavedVfUiState();
                    }

                    // The memory and power writes discard their error text, so a failure here does
                    // not stop the Apply.
                    if (MemoryClockSlider.IsEnabled)
                    {
                        _nvidiaGpuControl.TrySetMemoryOffset(memoryOffset, out _);
                    }

                    // A voltage change is sent only after the voltage was edited. A failure aborts
                    // the Apply before the edit flags are cleared.
                    if (VoltageSlider.IsEnabled && _vfVoltageEdited)
                    {
                        if (!_nvidiaGpuControl.TrySetVoltage(voltageOffset, out string? voltageError))
                        {
                            ShowOverclockError("Failed to apply Voltage Boost.", voltageError);
                            return;
                        }
                    }

                    if (PowerLimitSlider.IsEnabled)
                    {
                        _nvidiaGpuControl.TrySetPowerLimit((uint)powerLimitPercent, out _);
                    }

                    // Opening Voltage Settings without changing values must not damage the HDTeX curve.
                    if (_hdtexVfModeActive && !_vfCoreEdited && !_vfVoltageEdited)
                    {
                        // With the V/F mode active and nothing edited, the saved targets are
                        // written back and then checked again with the 95% rule. If they no longer
                        // match, an error is shown and the method returns before reloading.
                        TryRestoreSavedVfCurveTargets();
                        RestoreVfUiState();
                        if (!_hdtexVfModeActive)
                        {
                            ShowOverclockError("Voltage Settings could not be preserved.", "The GPU V/F curve differs from the saved targets after Apply. Please reopen Voltage Settings and verify the curve.");
                            return;
                        }
                    }
                    else
                    {
                        // In all other cases the driver's current settings are recorded as the new
                        // state with AcceptCurrentSettingsAsFenrovioState.
                        _nvidiaGpuControl.AcceptCurrentSettingsAsFenrovioState();
                    }
                    // The edit flags are reset only on paths that got past every error return
                    // above.
                    _vfCoreEdited = false;
                    _vfVoltageEdited = false;
                    break;

                case OverclockGpuVendor.Amd:
                    if (_amdGpuControl == null)
                        return;

                    // The offset is turned back into an absolute clock: a default of 2500 plus a
                    // slider value of +100 gives 2600. Without a default, the slider value is
                    // already absolute and is sent unchanged. The AMD writes discard their errors,
                    // and the profile is saved afterwards.
                    if (CoreClockSlider.IsEnabled && _amdGpuControl.SupportsCoreTuning)
                    {
                        int coreTargetFrequency = coreOffset;
                        if (_amdGpuControl.TryGetDefaultCoreFrequency(out int defaultCoreFrequency))
                            coreTargetFrequency = defaultCoreFrequency + coreOffset;

                        _amdGpuControl.TrySetCoreMaxFrequency(coreTargetFrequency, out _);
                    }

                    if (MemoryClockSlider.IsEnabled && _amdGpuControl.SupportsMemoryTuning)
                    {
                        int memoryTargetFrequency = memoryOffset;
                        if (_amdGpuControl.TryGetDefaultMemoryFrequency(out int defaultMemoryFrequency))
                            memoryTargetFrequency = defaultMemoryFrequency + memoryOffset;

                        _amdGpuControl.TrySetMemoryMaxFrequency(memoryTargetFrequency, out _);
                    }

                    if (VoltageSlider.IsEnabled && _amdGpuControl.SupportsVoltageTuning)
                    {
                        _amdGpuControl.TrySetVoltageOffset(voltageOffset, out _);
                    }

                    if (PowerLimitSlider.IsEnabled && _amdGpuControl.SupportsPowerTuning)
                    {
                        _amdGpuControl.TrySetPowerLimit(powerLimitPercent, out _);
                    }
                    SaveAmdClockProfile();
                    break;

                default:
                    ShowOverclockError("Failed to apply the overclocking settings.", "No supported GPU overclocking engine was detected.");
                    return;
            }

            // Reloading from the driver makes the controls show what the hardware accepted rather
            // than what was requested.
            LoadCoreClockValues();
            LoadMemoryClockValues();
            LoadVoltageValues();
            LoadPowerLimitValues();
            UpdateCoreVfModeIndicator();

            // The fan label is refreshed to "Auto" or the rounded slider percentage; this does not
            // send anything to the fan hardware.
            if (FanAutoCheckBox.IsChecked == true)
            {
                FanSpeedValueText.Text = "Auto";
            }
            else
            {
                FanSpeedValueText.Text = $"{(int)Math.Round(FanSpeedSlider.Value)}%";
            }

            // The session marker and the stored configuration identity are cleared and saved
            // before the confirmation dialog opens.
            _overclockSessionState.SessionInProgress = false;
            _overclockSessionState.GpuConfiguration = string.Empty;
            _overclockSessionState.Save();
            new ThemedMessageDialog("HDTeX - Overclock", "Settings have been applied.", "OK", showCancelButton: false)
            {
                Owner = this
            }.ShowDialog();
        }
    }
}
