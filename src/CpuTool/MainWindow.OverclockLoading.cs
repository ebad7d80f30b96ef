using CpuTool.Overclock.Safety;
using LibreHardwareMonitor.Hardware;
using System.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;


using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CpuTool.Overclock.OC;
using System.Text.Json;

namespace CpuTool
{
    public partial class MainWindow
    {
        private void ConfigureStoragePerformanceCounters(StorageUiBinding binding, int physicalDiskIndex)
        {
            try
            {
                PerformanceCounterCategory category = new PerformanceCounterCategory("PhysicalDisk");

                string indexText = physicalDiskIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string prefix = indexText + " ";

                string? instanceName = category
                    .GetInstanceNames()
                    .FirstOrDefault(
                        name =>
                            name.Equals(indexText, StringComparison.OrdinalIgnoreCase) ||
                            name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

                if (string.IsNullOrWhiteSpace(instanceName))
                {
                    return;
                }

                binding.ReadCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", instanceName);
                binding.WriteCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", instanceName);

                binding.ReadCounter.NextValue();
                binding.WriteCounter.NextValue();
            }
            catch
            {
                binding.ReadCounter?.Dispose();
                binding.WriteCounter?.Dispose();
                binding.ReadCounter = null;
                binding.WriteCounter = null;
            }
        }

        private void UpdateStorageInfoValues()
        {
            foreach (StorageUiBinding binding in storageUiBindings)
            {
                if (binding.Hardware != null && !string.IsNullOrWhiteSpace(binding.TemperatureKey))
                {
                    double? temperature = null;

                    foreach (ISensor sensor in EnumerateSensorsRecursive(binding.Hardware))
                    {
                        if (sensor.SensorType != SensorType.Temperature || !sensor.Value.HasValue)
                        {
                            continue;
                        }

                        string key = sensor.Name.ToLowerInvariant();

                        bool isPrimaryTemperatureSensor =
                            key == "composite temperature" ||
                            key == "composite" ||
                            key == "temperature" ||
                            key == "drive temperature";

                        bool isLimitSensor =
                            key.Contains("critical") ||
                            key.Contains("warning") ||
                            key.Contains("limit") ||
                            key.Contains("threshold") ||
                            key.Contains("maximum") ||
                            key.Contains("max");

                        if (isPrimaryTemperatureSensor && !isLimitSensor)
                        {
                            temperature = sensor.Value.Value;
                            break;
                        }
                    }

                    if (temperature.HasValue)
                    {
                        UpdateInfoValue(
                            binding.TemperatureKey,
                            $"{temperature.Value:0} °C",
                            GetTemperatureBrush(temperature.Value));
                    }
                }

                try
                {
                    if (binding.ReadCounter != null)
                    {
                        double readMb = binding.ReadCounter.NextValue() / 1024d / 1024d;

                        UpdateInfoValue(
                            binding.ReadSpeedKey,
                            readMb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB/s",
                            HdtValueBrush);
                    }

                    if (binding.WriteCounter != null)
                    {
                        double writeMb = binding.WriteCounter.NextValue() / 1024d / 1024d;

                        UpdateInfoValue(
                            binding.WriteSpeedKey,
                            writeMb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB/s",
                            HdtValueBrush);
                    }
                }
                catch
                {
                }
            }
        }

        private string FormatNetworkSpeed(double mbPerSecond)
        {
            double mbps = mbPerSecond * 8.0;

            if (mbps >= 1000.0)
            {
                return $"{mbps / 1000.0:0.00} Gbps";
            }

            if (mbps >= 1.0)
            {
                return $"{mbps:0.00} Mbps";
            }

            if (mbps >= 0.001)
            {
                return $"{mbps * 1000.0:0.0} Kbps";
            }

            return "0 bps";
        }

        private void StartGlobalClock(System.Windows.Controls.TextBlock target)
        {
            activeTimerText = target;
            globalWatch.Restart();

            if (uiTimer == null)
            {
                uiTimer = new System.Windows.Threading.DispatcherTimer();
                uiTimer.Interval = TimeSpan.FromMilliseconds(200);

                uiTimer.Tick += (s, e) =>
                {
                    if (activeTimerText != null)
                    {
                        activeTimerText.Text = globalWatch.Elapsed.ToString(@"hh\:mm\:ss");
                    }
                };

                uiTimer.Start();
            }
        }

        private void SetupRedHover(System.Windows.Controls.Button btn)
        {
            btn.MouseEnter += (s, e) =>
            {
                btn.Background = LightRedBrush;
                btn.InvalidateVisual();
            };

            btn.MouseLeave += (s, e) =>
            {
                btn.Background = DarkRedBrush;
                btn.InvalidateVisual();
            };
        }
        private void ToggleCorePanelButton_Click(object? sender, RoutedEventArgs? e)
        {
            SetSidePanel(SidePanelMode.CoreUsage);
        }

        private void ToggleBenchmarkPanelButton_Click(object? sender, RoutedEventArgs? e)
        {
            SetSidePanel(SidePanelMode.Benchmark);

            if (activeSidePanel == SidePanelMode.Benchmark)
            {
                RefreshCpuBenchmarkPanel();
                RefreshGpuBenchmarkPanel();
            }
        }

        private void ToggleOverclockPanelButton_Click(object? sender, RoutedEventArgs? e)
        {
            SetSidePanel(SidePanelMode.Overclock);

            if (activeSidePanel == SidePanelMode.Overclock)
            {
                InitializeOverclockEngine();
                CheckAndHandleExternalOverclockConflict();
            }

            if (!CheckAndHandleInterruptedOverclockSession())
            {
                return;
            }

            _overclockControlsLocked = false;
        }

        private void CheckAndHandleExternalOverclockConflict()
        {
            if (_activeOverclockGpuVendor != OverclockGpuVendor.Nvidia || _nvidiaGpuControl == null)
            {
                _overclockControlsLocked = false;
                return;
            }

            OverclockConflictResult conflict = CheckCurrentOverclockConflict();

            if (!conflict.HasConflict)
            {
                _overclockControlsLocked = false;
                return;
            }

            _overclockControlsLocked = false;

            if (_nvidiaGpuControl.SuppressExternalOverclockWarning)
            {
                return;
            }

            OverclockConflictDialog dialog = new OverclockConflictDialog(conflict)
            {
                Owner = this
            };

            dialog.ShowDialog();

            switch (dialog.Decision)
            {
                case OverclockConflictDecision.RestoreDefaults:
                    RestoreDefaultOverclockSettings();
                    break;

                case OverclockConflictDecision.KeepCurrentSettings:
                    _overclockControlsLocked = false;
                    break;

                case OverclockConflictDecision.KeepCurrentSettingsAndSuppressWarning:
                    _nvidiaGpuControl.SetSuppressExternalOverclockWarning(true);
                    _overclockControlsLocked = false;
                    break;

                default:
                    _overclockControlsLocked = false;
                    break;
            }
        }

        private void RestoreDefaultOverclockSettings()
        {
            if (_activeOverclockGpuVendor != OverclockGpuVendor.Nvidia || _nvidiaGpuControl == null)
            {
                return;
            }

            _nvidiaGpuControl.TrySetCoreOffset(0, out string _);
            _nvidiaGpuControl.TrySetMemoryOffset(0, out string _);
            _nvidiaGpuControl.TrySetVoltage(0, out string _);
            _nvidiaGpuControl.ClearSavedOverclockState();

            LoadCoreClockValues();
            LoadMemoryClockValues();
            LoadVoltageValues();
            _overclockControlsLocked = false;
        }

        private bool EnsureOverclockControlsUnlocked()
        {
            if (!_overclockControlsLocked)
            {
                return true;
            }

            RestoreDefaultsRequiredDialog dialog = new RestoreDefaultsRequiredDialog
            {
                Owner = this
            };

            dialog.ShowDialog();

            if (!dialog.RestoreDefaultsRequested)
            {
                return false;
            }

            RestoreDefaultOverclockSettings();

            return !_overclockControlsLocked;
        }

        private static string AmdClockProfilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HDTeX",
                "amd_clock_profile.json");

        private void SaveAmdClockProfile()
        {
            if (_amdGpuControl == null)
            {
                return;
            }

            try
            {
                AmdSavedClockProfile data = new AmdSavedClockProfile
                {
                    GpuConfiguration = GetCurrentGpuConfigurationIdentity()
                };

                if (_amdGpuControl.SupportsCoreTuning &&
                    _amdGpuControl.TryGetCoreMaxFrequencyRange(
                        out int coreMaxCurrent,
                        out _,
                        out _,
                        out _))
                {
                    data.CoreMaxMHz = coreMaxCurrent;
                }

                if (_amdGpuControl.SupportsMemoryTuning &&
                    _amdGpuControl.TryGetMemoryMaxFrequencyRange(
                        out int memoryMaxCurrent,
                        out _,
                        out _,
                        out _))
                {
                    data.MemoryMaxMHz = memoryMaxCurrent;
                }

                string directory = Path.GetDirectoryName(AmdClockProfilePath)!;

                Directory.CreateDirectory(directory);

                string json = JsonSerializer.Serialize(data);

                File.WriteAllText(AmdClockProfilePath, json);
            }
            catch (Exception)
            {
            }
        }

        private void RestoreSavedAmdClockProfile()
        {
            if (_amdGpuControl == null || !File.Exists(AmdClockProfilePath))
            {
                return;
            }

            try
            {
                string json = File.ReadAllText(AmdClockProfilePath);

                AmdSavedClockProfile? data =
                    JsonSerializer.Deserialize<AmdSavedClockProfile>(json);

                if (data == null ||
                    string.IsNullOrWhiteSpace(data.GpuConfiguration) ||
                    !string.Equals(
                        data.GpuConfiguration,
                        GetCurrentGpuConfigurationIdentity(),
                        StringComparison.Ordinal))
                {
                    return;
                }

                if (data.CoreMaxMHz.HasValue &&
                    _amdGpuControl.SupportsCoreTuning &&
                    _amdGpuControl.TryGetCoreMaxFrequencyRange(
                        out _,
                        out int coreMinLimit,
                        out int coreMaxLimit,
                        out _) &&
                    data.CoreMaxMHz.Value >= coreMinLimit &&
                    data.CoreMaxMHz.Value <= coreMaxLimit)
                {
                    _amdGpuControl.TrySetCoreMaxFrequency(
                        data.CoreMaxMHz.Value,
                        out _);
                }

                if (data.MemoryMaxMHz.HasValue &&
                    _amdGpuControl.SupportsMemoryTuning &&
                    _amdGpuControl.TryGetMemoryMaxFrequencyRange(
                        out _,
                        out int memoryMinLimit,
                        out int memoryMaxLimit,
                        out _) &&
                    data.MemoryMaxMHz.Value >= memoryMinLimit &&
                    data.MemoryMaxMHz.Value <= memoryMaxLimit)
                {
                    _amdGpuControl.TrySetMemoryMaxFrequency(
                        data.MemoryMaxMHz.Value,
                        out _);
                }
            }
            catch (Exception)
            {
            }
        }

        private void InitializeOverclockEngine()
        {
            if (_activeOverclockGpuVendor != OverclockGpuVendor.None)
            {
                return;
            }

            _nvidiaGpuControl = new NvidiaGpuControl();

            if (_nvidiaGpuControl.Initialize(out string _) &&
                _nvidiaGpuControl.DetectFirstGpu(out string _, out string _))
            {
                _activeOverclockGpuVendor = OverclockGpuVendor.Nvidia;

                _nvidiaGpuControl.DetectVfCurveSupport();

                string gpuConfiguration = GetCurrentGpuConfigurationIdentity();

                if (_nvidiaGpuControl.ValidateSavedOverclockStateForGpuConfiguration(gpuConfiguration))
                {
                    _nvidiaGpuControl.TryRestoreSavedClockOffsets(out string _);
                    _nvidiaGpuControl.TryRestoreSavedVfVoltageOffset(out string _);

                    _nvidiaGpuControl.TryRestoreSavedVoltageBoostAndPower(out string _voltagePowerMessage);

#if DEBUG
                    if (!string.IsNullOrEmpty(_voltagePowerMessage))
                    {
                        Debug.WriteLine(_voltagePowerMessage);
                    }
#endif

                    TryRestoreSavedVfCurveTargets();
                }

                _nvidiaGpuControl.TryRestoreSavedFanSettings(out string _);

                LoadCoreClockValues();
                LoadMemoryClockValues();
                LoadVoltageValues();
                LoadPowerLimitValues();
                LoadFanValues();
                RestoreVfUiState();

                return;
            }

            _nvidiaGpuControl.Dispose();
            _nvidiaGpuControl = null;

            _amdGpuControl = new AmdGpuControl();

            if (!_amdGpuControl.Initialize(out string _amdMessage))
            {
                _amdGpuControl.Dispose();
                _amdGpuControl = null;
                _activeOverclockGpuVendor = OverclockGpuVendor.None;

                LoadCoreClockValues();
                LoadMemoryClockValues();
                LoadVoltageValues();
                LoadPowerLimitValues();

                return;
            }

            if (!_amdGpuControl.DetectFirstGpu(out _amdMessage, out string _amdName))
            {
                _amdGpuControl.Dispose();
                _amdGpuControl = null;
                _activeOverclockGpuVendor = OverclockGpuVendor.None;

                LoadCoreClockValues();
                LoadMemoryClockValues();
                LoadVoltageValues();
                LoadPowerLimitValues();

                return;
            }

            if (!_amdGpuControl.DetectTuningCapabilities(out _amdMessage))
            {
                _amdGpuControl.Dispose();
                _amdGpuControl = null;
                _activeOverclockGpuVendor = OverclockGpuVendor.None;

                LoadCoreClockValues();
                LoadMemoryClockValues();
                LoadVoltageValues();
                LoadPowerLimitValues();

                return;
            }

            _activeOverclockGpuVendor = OverclockGpuVendor.Amd;

            _amdGpuControl.TryCaptureInitialState(out _amdMessage);
            RestoreSavedAmdClockProfile();

            LoadCoreClockValues();
            LoadMemoryClockValues();
            LoadVoltageValues();
            LoadPowerLimitValues();
            LoadFanValues();
        }

        private void LoadVoltageValues()
        {
            _isUpdatingOverclockControls = true;

            try
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        LoadNvidiaVoltage();
                        break;

                    case OverclockGpuVendor.Amd:
                        LoadAmdVoltage();
                        break;

                    default:
                        VoltageSlider.IsEnabled = false;
                        VoltageValueText.Text = "N/A";
                        break;
                }
            }
            finally
            {
                _isUpdatingOverclockControls = false;
                UpdateCoreVfModeIndicator();
            }
        }

        private void LoadNvidiaVoltage()
        {
            if (_nvidiaGpuControl == null)
            {
                VoltageSlider.IsEnabled = false;
                VoltageValueText.Text = "N/A";
                return;
            }

            bool obtainedVoltage = _nvidiaGpuControl.TryGetVoltage(
                out int currentVoltageOffset,
                out int minimumVoltageOffset,
                out int maximumVoltageOffset,
                out bool canAdjustVoltage,
                out string _voltageMessage);

            if (!obtainedVoltage)
            {
                VoltageSlider.IsEnabled = false;
                VoltageValueText.Text = "N/A";
                return;
            }

            bool supportsVoltageBoost =
                _nvidiaGpuControl.SupportsVoltageBoost;

            bool supportsVfCurveVoltageOffset =
                _nvidiaGpuControl.SupportsVfCurveVoltageOffset;

            if (!supportsVoltageBoost &&
                !supportsVfCurveVoltageOffset)
            {
                VoltageSlider.IsEnabled = false;
                VoltageValueText.Text = "N/A";
                return;
            }

            if (CpuTool.Overclock.OC.Old.LegacyVoltageControl.IsLegacyGpu(_nvidiaGpuControl))
            {
                CpuTool.Overclock.OC.Old.LegacyVoltageControl.ConfigureSlider(
                    _nvidiaGpuControl,
                    VoltageSlider,
                    minimumVoltageOffset,
                    maximumVoltageOffset);
            }
            else if (supportsVoltageBoost && supportsVfCurveVoltageOffset)
            {
                VoltageSlider.Minimum = 0;
                VoltageSlider.Maximum = Math.Max(0, maximumVoltageOffset);
            }
            else if (supportsVoltageBoost)
            {
                VoltageSlider.Minimum = 0;
                VoltageSlider.Maximum = maximumVoltageOffset;
            }
            else
            {
                VoltageSlider.Minimum = 0;
                VoltageSlider.Maximum = 0;
            }

            VoltageSlider.Value = Math.Clamp(
                currentVoltageOffset,
                (int)VoltageSlider.Minimum,
                (int)VoltageSlider.Maximum);

            VoltageSlider.IsEnabled = true;

            VoltageValueText.Text = currentVoltageOffset > 0
                ? $"+{currentVoltageOffset}"
                : currentVoltageOffset.ToString();
        }

        private void LoadAmdVoltage()
        {
            if (_amdGpuControl == null || !_amdGpuControl.SupportsVoltageTuning)
            {
                VoltageSlider.IsEnabled = false;
                VoltageValueText.Text = "N/A";
                return;
            }

            VoltageSlider.IsEnabled = false;

            bool detected = _amdGpuControl.TryDetectVoltageControlType(
                out int voltageOffset,
                out string _);

            if (!detected)
            {
                VoltageValueText.Text = "N/A";
                return;
            }

            VoltageSlider.Minimum = _amdGpuControl.MinimumVoltageOffsetMillivolts;
            VoltageSlider.Maximum = _amdGpuControl.MaximumVoltageOffsetMillivolts;

            VoltageSlider.Value = voltageOffset;

            VoltageSlider.IsEnabled = true;

            VoltageValueText.Text = $"{voltageOffset:+0;-0;0} mV";
        }

        private void LoadFanValues()
        {
            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    LoadNvidiaFanValues();
                    break;

                case OverclockGpuVendor.Amd:
                    LoadAmdFanValues();
                    break;

                default:
                    return;
            }

            LoadSavedFanControlStateToUi();
            RestoreSavedFanControlMode();
        }

        private void WakeGpuButton_Click(object? sender, RoutedEventArgs? e)
        {
            GpuWakeWindow window =
                new GpuWakeWindow(_activeSkinName)
                {
                    Owner = this,
                    GetGpuLoad =
                        () =>
                        {
                            return gpuLoadValue;
                        }
                };

            window.ShowDialog();
        }

        private void LoadNvidiaFanValues()
        {
            if (_nvidiaGpuControl == null)
            {
                FanAutoCheckBox.IsEnabled = false;
                FanSpeedSlider.IsEnabled = false;
                FanCurveCheckBox.IsEnabled = false;

                return;
            }

            _isUpdatingOverclockControls = true;

            try
            {
                FanAutoCheckBox.IsEnabled = false;
                FanSpeedSlider.IsEnabled = false;
                FanCurveCheckBox.IsEnabled = false;

                bool obtainedFanCount = _nvidiaGpuControl.TryGetFanCount(
                    out uint fanCount,
                    out string _fanCountMessage);

                if (!obtainedFanCount || fanCount == 0)
                {
                    FanSpeedValueText.Text = "N/A";

                    return;
                }

                FanSpeedSlider.Minimum = 0;
                FanSpeedSlider.Maximum = 100;

                FanAutoCheckBox.IsEnabled = true;
                FanSpeedSlider.IsEnabled = true;
                FanCurveCheckBox.IsEnabled = true;
            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }

        private void LoadAmdFanValues()
        {
            _isUpdatingOverclockControls = true;

            try
            {
                FanAutoCheckBox.IsEnabled = false;
                FanSpeedSlider.IsEnabled = false;
                FanCurveCheckBox.IsEnabled = false;

                if (_amdGpuControl == null ||
                    !_amdGpuControl.SupportsFanTuning)
                {
                    FanSpeedValueText.Text = "N/A";

                    return;
                }

                bool obtainedFanInfo =
                    _amdGpuControl.TryGetFanTuningInfo(
                        out string _amdMessage);

                if (!obtainedFanInfo)
                {
                    FanSpeedValueText.Text = "N/A";

                    return;
                }

                FanSpeedSlider.Minimum =
                    _amdGpuControl.MinimumFanSpeedPercent;

                FanSpeedSlider.Maximum =
                    _amdGpuControl.MaximumFanSpeedPercent;

                FanAutoCheckBox.IsEnabled = true;
                FanSpeedSlider.IsEnabled = true;
                FanCurveCheckBox.IsEnabled = true;
            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }

        private void LoadCoreClockValues()
        {
            _isUpdatingOverclockControls = true;

            try
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        LoadNvidiaCoreClock();
                        break;

                    case OverclockGpuVendor.Amd:
                        LoadAmdCoreClock();
                        break;
                }
            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }

        private static string VfUiStatePath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HDTeX",
                "vf-ui-state.json");

        private void ClearSavedVfUiState()
        {
            try
            {
                if (File.Exists(VfUiStatePath))
                    File.Delete(VfUiStatePath);
            }
            catch (Exception)
            {
            }
        }

        private void SaveVfUiState()
        {
            if (_nvidiaGpuControl is null)
                return;

            try
            {
                if (!_nvidiaGpuControl.TryGetVfCurve(out var curve, out _))
                    return;

                if (curve is null || curve.Length == 0)
                    return;

                SavedVfUiState state =
                    new SavedVfUiState
                    {
                        Gpu = GetCurrentGpuConfigurationIdentity(),

                        Voltages =
                            curve
                                .Select(p => p.VoltageMillivolts)
                                .ToArray(),

                        Frequencies =
                            curve
                                .Select(
                                    p =>
                                        p.FrequencyMHz +
                                        p.FrequencyOffsetMHz)
                                .ToArray()
                    };

                string? directory =
                    System.IO.Path.GetDirectoryName(VfUiStatePath);

                if (directory is null)
                    return;

                Directory.CreateDirectory(directory);

                File.WriteAllText(
                    VfUiStatePath,
                    System.Text.Json.JsonSerializer.Serialize(state));
            }
            catch (Exception)
            {
            }
        }

        private void TryRestoreSavedVfCurveTargets()
        {
            if (_nvidiaGpuControl is null || !File.Exists(VfUiStatePath))
                return;

            try
            {
                var state =
                    System.Text.Json.JsonSerializer.Deserialize<SavedVfUiState>(
                        File.ReadAllText(VfUiStatePath));

                if (state is null ||
                    state.Gpu != GetCurrentGpuConfigurationIdentity() ||
                    state.Voltages is null ||
                    state.Frequencies is null ||
                    !_nvidiaGpuControl.TryGetVfCurve(
                        out var current,
                        out _) ||
                    current is null ||
                    current.Length == 0 ||
                    current.Length != state.Voltages.Length ||
                    current.Length != state.Frequencies.Length)
                    return;

                if (current.Where(
                        (p, i) =>
                            p.VoltageMillivolts != state.Voltages[i]).Any())
                    return;

                int[] indexes =
                    Enumerable.Range(0, current.Length)
                        .Where(
                            i =>
                                current[i].FrequencyMHz +
                                    current[i].FrequencyOffsetMHz !=
                                state.Frequencies[i])
                        .ToArray();

                if (indexes.Length == 0)
                    return;

                if (indexes.Any(
                    i =>
                        state.Frequencies[i] - (current[i].FrequencyMHz +
                            current[i].FrequencyOffsetMHz) < -100 ||
                        state.Frequencies[i] - (current[i].FrequencyMHz +
                            current[i].FrequencyOffsetMHz) > +200))
                {
                    return;
                }

                _nvidiaGpuControl.TrySetVfCurveFrequencyTargets(
                    indexes.Select(i => (uint)i).ToArray(),
                    indexes.Select(
                        i =>
                            current[i].FrequencyMHz +
                            current[i].FrequencyOffsetMHz).ToArray(),
                    indexes.Select(
                        i =>
                            state.Frequencies[i]).ToArray(),
                    out _);
            }
            catch (Exception)
            {
            }
        }
    }
}
