/*
 * Helpers for the main window that classify, format and rank sensors read through
 * LibreHardwareMonitor. Name tests such as SensorName, NameHasAny and the CPU, GPU and fan filters
 * decide which sensor feeds which display. The AMD detectors pick one reading per metric from a
 * hardware node. The max trackers keep per-name peaks in dictionaries for the life of the window,
 * and the GPU tracker also writes its peak into that row's max text box. The two legacy fallbacks
 * start their engine at most once and are consulted only when the caller reports
 * LibreHardwareMonitor's readings as incomplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LibreHardwareMonitor.Hardware;

namespace CpuTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Counts a fan as a case fan only when it is not already claimed as a CPU, GPU or pump fan, so
    /// those checks run before the name match. Numbered names such as "fan 2" through "fan 4" also
    /// count, while "fan 1" does not.
    /// </summary>
    private bool IsCaseFanSensor(ISensor sensor)
    {
        // Lowercased so the matches below ignore case, but underscores and dashes are kept, unlike
        // SensorName.
        string name = sensor.Name.ToLower();

        if (IsCpuFanSensor(sensor) || IsGpuFanSensor(sensor) || IsPumpSensor(sensor))
            return false;

        return name.Contains("case fan") ||
               name.Contains("chassis fan") ||
               name.Contains("cha fan") ||
               name.Contains("sys fan") ||
               name.Contains("system fan") ||
               name.Contains("fan #2") ||
               name.Contains("fan #3") ||
               name.Contains("fan #4") ||
               name.Contains("fan 2") ||
               name.Contains("fan 3") ||
               name.Contains("fan 4");
    }

    /// <summary>
    /// Expression-bodied, so it reads HdtValueBrush again on every access and follows any change to
    /// it.
    /// </summary>
    private Brush MaxInfoBrush => HdtValueBrush;

    /// <summary>
    /// Maps the selected item's text to a brush. "Green" gives Lime and "Blue" gives DeepSkyBlue.
    /// An unknown name, a null Content or a selection that is not a ComboBoxItem falls back to
    /// White.
    /// </summary>
    private Brush GetBrushFromComboBox(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item)
        {
            string color = item.Content?.ToString() ?? "White";
            return color switch
            {
                "Red"    => Brushes.Red,
                "Lime"   => Brushes.Lime,
                "Green"  => Brushes.Lime,
                "Blue"   => Brushes.DeepSkyBlue,
                "White"  => Brushes.White,
                "Yellow" => Brushes.Yellow,
                "Cyan"   => Brushes.Cyan,
                "Orange" => Brushes.Orange,
                "Gray"   => Brushes.Gray,
                _        => Brushes.White
            };
        }
        return Brushes.White;
    }

    /// <summary>
    /// Shows one whole unit, truncated toward zero, so 59.9 s gives "59 seconds", 90 s gives "1
    /// minute" and 7300 s gives "2 hours".
    /// </summary>
    private string FormatElapsedTime(TimeSpan time)
    {
        if (time.TotalSeconds < 60)
        {
            int s = (int)time.TotalSeconds;
            return s == 1 ? "1 second" : $"{s} seconds";
        }

        if (time.TotalMinutes < 60)
        {
            int m = (int)time.TotalMinutes;
            return m == 1 ? "1 minute" : $"{m} minutes";
        }

        int h = (int)time.TotalHours;
        return h == 1 ? "1 hour" : $"{h} hours";
    }

    // ── InfoBox max ──
    private Brush InfoBrush => HdtValueBrush;

    /// <summary>
    /// Chooses which info rows get a max column. "GPU Name" is excluded first because it would
    /// otherwise pass the StartsWith("GPU") test, and the same goes for any other text-only row.
    /// </summary>
    private bool IsMaxTracked(string name) =>
        name != "GPU Name" &&
        name != "Driver" &&
        name != "Display" &&
        (
            name.StartsWith("GPU") ||
            name.Contains("Core Clock") ||
            name.Contains("Memory Clock") ||
            name.Contains("CPU Power") ||
            name.Contains("Package Temp") ||
            name.Contains("Core Max")
        );

    /// <summary>
    /// A missing core temperature list counts as 0 °C, so no throttling is reported.
    /// </summary>
    private bool CheckThrottle()
    {
        float maxTemp = coreTemps?.Max() ?? 0;
        // A zero or negative clock on either side returns false, which also avoids dividing by
        // zero.
        if (maxCpuClock <= 0 || currentCpuClock <= 0) return false;

        double speedRatio = currentCpuClock / maxCpuClock;
        // There are two tiers. At 95 °C or more the current-to-max clock ratio must fall below
        // 0.80, and at 100 °C or more a ratio below 0.90 is enough.
        bool tooHot = maxTemp >= 95f && speedRatio < 0.80;
        bool thermalError = maxTemp >= 100f && speedRatio < 0.90;

        return tooHot || thermalError;
    }

    /// <summary>
    /// Resets activeSidePanel after hiding, so the stored mode matches what is on screen.
    /// </summary>
    private void CloseSidePanelButton_Click(object sender, RoutedEventArgs e)
    {
        HideAllSidePanels();
        activeSidePanel = SidePanelMode.None;
    }

    /// <summary>
    /// Collapses each panel by setting its width to 0, not by changing visibility, so a panel is
    /// shown again by giving it a width.
    /// </summary>
    private void HideAllSidePanels()
    {
        CoreUsagePanel.Width = 0;
        OverclockPanel.Width = 0;
        BenchmarksPanel.Width = 0;
        StressTestPanel.Width = 0;
        FanControlPanel.Width = 0;
    }

    /// <summary>
    /// The first value for a name seeds its peak, and later values only raise it. The inputs 40,
    /// 55, 50 return 40, 55, 55.
    /// </summary>
    private double UpdateInfoMax(string name, double value)
    {
        if (!infoMaxValues.ContainsKey(name))
            infoMaxValues[name] = value;

        if (value > infoMaxValues[name])
            infoMaxValues[name] = value;

        return infoMaxValues[name];
    }

    /// <summary>
    /// Same peak rule as UpdateInfoMax, but it uses a separate dictionary and one TryGetValue
    /// lookup instead of ContainsKey.
    /// </summary>
    private double UpdateMaxValue(string sensorName, double currentValue)
    {
        if (!maxSensorValues.TryGetValue(sensorName, out double maxValue))
        {
            maxSensorValues[sensorName] = currentValue;
            return currentValue;
        }

        if (currentValue > maxValue)
        {
            maxValue = currentValue;
            maxSensorValues[sensorName] = currentValue;
        }

        return maxSensorValues[sensorName];
    }

    /// <summary>
    /// Updates a peak in gpuInfoMax and, when the name has a UI row in infoValues, writes the peak
    /// to that row. A name without a row only updates the dictionary.
    /// </summary>
    private double UpdateGpuInfoMax(string name, double value)
    {
        if (!gpuInfoMax.ContainsKey(name))
            gpuInfoMax[name] = value;

        if (value > gpuInfoMax[name])
            gpuInfoMax[name] = value;

        if (!infoValues.TryGetValue(name, out var refs))
            return gpuInfoMax[name];

        // The unit is picked by the first matching word in the order Load, Temp, Power, Clock. A
        // peak of 1850.4 for "GPU Core Clock" is shown as "1850 MHz", and a name matching none of
        // them gets no unit.
        string unit = "";
        if (name.Contains("Load"))              unit = " %";
        else if (name.Contains("Temp"))         unit = " °C";
        else if (name.Contains("Power"))        unit = " W";
        else if (name.Contains("Clock"))        unit = " MHz";

        refs.maxText.Text = $"{gpuInfoMax[name]:0}{unit}";
        refs.maxText.Background = HdtMaxBoxBrush;

        // Only these three skins override the max text colour. Under any other skin the foreground
        // is left as it was.
        if (IsBlackNoirSkin)
            refs.maxText.Foreground = BlackNoirMaxBrush;
        else if (IsRainbowABCDSkin)
            refs.maxText.Foreground = RainbowMaxBrush;
        else if (IsYellowChameleonSkin)
            refs.maxText.Foreground = YellowChameleonMaxBrush;

        return gpuInfoMax[name];
    }

    /// <summary>
    /// Strips the unit suffixes that FormatSensorValue adds and parses the rest with the current
    /// culture, so "12.5 W" gives 12.5. Text that still fails to parse, including "A", "GB" or
    /// "MB/s" values, returns 0 because TryParse sets its output to 0 on failure.
    /// </summary>
    private double ParseValue(string text)
    {
        double value = 0;
        double.TryParse(
            text.Replace("°C", "")
                .Replace("%", "")
                .Replace("W", "")
                .Replace("V", "")
                .Replace("MHz", "")
                .Replace("RPM", "")
                .Trim(),
            out value);
        return value;
    }


    // ════════════════════════════════════════════════
    // SENSOR HELPERS
    // ════════════════════════════════════════════════
    private static string SensorName(ISensor sensor)
    {
        // Normalises a name for matching: a null becomes empty, and the result is lowercase
        // invariant with underscores and dashes turned into spaces, so "CPU_Package-Temp " becomes
        // "cpu package temp".
        return (sensor.Name ?? "")
            .ToLowerInvariant()
            .Replace("_", " ")
            .Replace("-", " ")
            .Trim();
    }

    /// <summary>
    /// A sensor with no value gives an empty string, not "0". Voltage keeps three decimals (1.23456
    /// becomes "1.235 V"), and types outside the table get up to three decimals with no unit.
    /// </summary>
    private string FormatSensorValue(ISensor sensor)
    {
        if (!sensor.Value.HasValue) return "";

        double v = sensor.Value.Value;

        return sensor.SensorType switch
        {
            SensorType.Temperature => $"{v:0} °C",
            SensorType.Voltage     => $"{v:0.000} V",
            SensorType.Fan         => $"{v:0} RPM",
            SensorType.Control     => $"{v:0} %",
            SensorType.Load        => $"{v:0} %",
            SensorType.Power       => $"{v:0.0} W",
            SensorType.Clock       => $"{v:0} MHz",
            SensorType.Current     => $"{v:0.0} A",
            SensorType.Data        => $"{v:0.0} GB",
            SensorType.SmallData   => $"{v:0.0} MB",
            SensorType.Throughput  => $"{v:0.0} MB/s",
            _                      => $"{v:0.###}"
        };
    }

    /// <summary>
    /// Substring match on the normalised name, true as soon as any word matches. "core max"
    /// therefore also matches "CPU Core_Max".
    /// </summary>
    private static bool NameHasAny(ISensor sensor, params string[] words)
    {
        string name = SensorName(sensor);
        return words.Any(word => name.Contains(word));
    }

    /// <summary>
    /// Only the NVIDIA, AMD and Intel GPU hardware types count, so other hardware is never treated
    /// as a GPU here.
    /// </summary>
    private static bool IsGpuHardware(IHardware hardware)
    {
        return hardware.HardwareType == HardwareType.GpuNvidia ||
               hardware.HardwareType == HardwareType.GpuAmd ||
               hardware.HardwareType == HardwareType.GpuIntel;
    }

    /// <summary>
    /// Judged from the adapter name alone. An empty or whitespace name returns false, and so does
    /// any vendor other than the two tested.
    /// </summary>
    private static bool IsIntegratedGpuName(string gpuName)
    {
        if (string.IsNullOrWhiteSpace(gpuName))
            return false;

        string name = gpuName.ToLowerInvariant();

        if (name.Contains("intel"))
        {
            // Arc GPUs such as A380, A750 and B580 are separate adapters.
            if (name.Contains("arc"))
                return false;

            // Any Intel name containing "graphics" passes, so the "uhd" and "iris" tests matter
            // mainly for names without that word.
            return name.Contains("uhd") ||
                   name.Contains("iris") ||
                   name.Contains("hd graphics") ||
                   name.Contains("graphics");
        }

        // An AMD name is integrated only when it contains "radeon graphics" and has none of the
        // discrete markers. "AMD Radeon Graphics" passes, while a name containing " rx " (with its
        // spaces) fails.
        if (name.Contains("amd") || name.Contains("radeon"))
        {
            // AMD desktop adapters normally use RX or professional WX/FirePro names.
            // Ryzen APU graphics use Radeon Graphics / Vega / RDNA graphics names.
            return name.Contains("radeon graphics") &&
                   !name.Contains(" rx ") &&
                   !name.Contains("pro w") &&
                   !name.Contains("firepro");
        }

        return false;
    }

    /// <summary>
    /// An Intel GPU type is integrated unless its name contains "Arc" in any case, whatever other
    /// words it has. Other vendors go through the name test.
    /// </summary>
    private static bool IsIntegratedGpuHardware(IHardware hardware)
    {
        if (hardware.HardwareType == HardwareType.GpuIntel)
            return !hardware.Name.Contains("Arc", StringComparison.OrdinalIgnoreCase);

        return IsIntegratedGpuName(hardware.Name);
    }

    /// <summary>
    /// Builds a key for the current GPU set, such as "Integrated:A|Dedicated:B". Integrated
    /// adapters come first, then names are sorted case-insensitively, so enumeration order does not
    /// change the key. GPUs with blank names are dropped, and a null computer gives an empty
    /// string.
    /// </summary>
    private string GetCurrentGpuConfigurationIdentity()
    {
        if (computer == null)
            return string.Empty;

        return string.Join("|", computer.Hardware
            .Where(IsGpuHardware)
            .Select(gpu => new
            {
                Name = (gpu.Name ?? string.Empty).Trim(),
                Integrated = IsIntegratedGpuHardware(gpu)
            })
            .Where(gpu => !string.IsNullOrWhiteSpace(gpu.Name))
            .OrderBy(gpu => gpu.Integrated ? 0 : 1)
            .ThenBy(gpu => gpu.Name, StringComparer.OrdinalIgnoreCase)
            .Select(gpu => (gpu.Integrated ? "Integrated" : "Dedicated") + ":" + gpu.Name));
    }

    /// <summary>
    /// Returns the first dedicated GPU in enumeration order, else the first GPU of any kind, else
    /// null when there are none or no computer.
    /// </summary>
    private IHardware? GetPreferredMonitoringGpu()
    {
        if (computer == null)
            return null;

        var gpus = computer.Hardware
            .Where(IsGpuHardware)
            .ToList();

        return gpus.FirstOrDefault(gpu => !IsIntegratedGpuHardware(gpu))
            ?? gpus.FirstOrDefault();
    }

    // ════════════════════════════════════════════════
    // CPU SENSOR FILTERS
    //
    // GPU includes "GPU D3D 3D". These filters require CPU words, so stale GPU
    // sensors cannot suddenly become CPU package/load values.
    // ════════════════════════════════════════════════
    private static bool IsCpuTotalLoadSensor(ISensor sensor)
    {
        // The check order matters. Exact names are accepted first, so "cpu total" passes before
        // the reject list runs. The rejects then run before the looser substring tests, so "gpu
        // package" or "cpu thread" never counts as package load.
        if (sensor.SensorType != SensorType.Load) return false;

        string name = SensorName(sensor);

        // AMD / generic clean names
        if (name == "cpu total" ||
            name == "total cpu" ||
            name == "total")
            return true;

        // Never accept GPU/device/thread load as CPU package load.
        if (name.Contains("gpu") ||
            name.Contains("graphics") ||
            name.Contains("d3d") ||
            name.Contains("memory") ||
            name.Contains("thread"))
            return false;

        return name.Contains("processor total") ||
               name.Contains("cpu package") ||
               name == "package";
    }

    /// <summary>
    /// Any listed substring is enough, and "die" and "ctl" are broad ("ctl" also matches "tctl"),
    /// so the result depends on the sensor already belonging to CPU hardware.
    /// </summary>
    private static bool IsCpuPackageTempSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;

        return NameHasAny(sensor,
            "tctl",
            "tdie",
            "package",
            "cpu package",
            "cpu die",
            "die",
            "ccd",
            "ctl",
            "cpu temp",
            "processor temp");
    }

    /// <summary>
    /// A null name is treated as empty, so it fails the "Intel" test instead of throwing.
    /// </summary>
    private static bool IsIntelCpuHardware(IHardware hardware)
        => hardware.HardwareType == HardwareType.Cpu &&
           (hardware.Name ?? "").Contains("Intel", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null unless the caller reports incomplete readings and the hardware is an Intel CPU.
    /// The engine is sized by the logical processor count.
    /// </summary>
    private Hardware.IntelLegacy.IntelLegacySensorSnapshot? GetIntelLegacyFallbackSnapshot(
        IHardware cpuHardware,
        bool lhmSensorsIncomplete)
    {
        if (!lhmSensorsIncomplete || !IsIntelCpuHardware(cpuHardware))
            return null;

        // The attempt flag is set before construction, so a failed Start or a thrown exception is
        // never retried. Later calls just find a null engine and return null.
        if (!_intelLegacyFallbackInitAttempted)
        {
            _intelLegacyFallbackInitAttempted = true;
            try
            {
                _intelLegacySensorEngine = new Hardware.IntelLegacy.IntelLegacySensorEngine(Environment.ProcessorCount);
                if (!_intelLegacySensorEngine.Start())
                {
                    _intelLegacySensorEngine.Dispose();
                    _intelLegacySensorEngine = null;
                }
            }
            catch
            {
                _intelLegacySensorEngine?.Dispose();
                _intelLegacySensorEngine = null;
            }
        }

        // Yields a snapshot only when the engine exists and TryGetLatestSnapshot reports success.
        // Otherwise it returns null.
        return _intelLegacySensorEngine?.TryGetLatestSnapshot(out var snapshot) == true
            ? snapshot
            : null;
    }

    /// <summary>
    /// Same one-time lazy start and dispose-on-failure pattern as the Intel fallback. No vendor
    /// check is made here, so the caller decides when AMD applies.
    /// </summary>
    private AmdCpuSensorTest.AmdSensors.AmdCpuSensorSnapshot? GetAmdLegacyFallbackSnapshot(
        bool lhmSensorsIncomplete)
    {
        if (!lhmSensorsIncomplete)
            return null;

        if (!_amdLegacyFallbackInitAttempted)
        {
            _amdLegacyFallbackInitAttempted = true;
            try
            {
                _amdLegacySensorEngine = new Hardware.AmdLegacy.AmdLegacySensorEngine();
                if (!_amdLegacySensorEngine.Start())
                {
                    _amdLegacySensorEngine.Dispose();
                    _amdLegacySensorEngine = null;
                }
            }
            catch
            {
                _amdLegacySensorEngine?.Dispose();
                _amdLegacySensorEngine = null;
            }
        }

        return _amdLegacySensorEngine?.TryGetSnapshot(out var snapshot) == true
            ? snapshot
            : null;
    }

    /// <summary>
    /// Returns null for non-CPU hardware or a name without amd, ryzen or threadripper. Otherwise
    /// each metric is picked by MaxSensorValue with a lambda that scores names, higher for
    /// preferred labels and 0 for names outside the list.
    /// </summary>
    private static AmdCpuDetectionResult? DetectAmdCpuSensors(IHardware cpuHardware)
    {
        if (cpuHardware.HardwareType != HardwareType.Cpu)
            return null;

        string name = cpuHardware.Name.ToLowerInvariant();
        if (!name.Contains("amd") && !name.Contains("ryzen") && !name.Contains("threadripper"))
            return null;

        var sensors = new List<ISensor>();
        CollectSensors(cpuHardware, sensors);

        // "tctl/tdie" outscores plain "tctl" or "tdie", and "cpu package" outscores bare
        // "package", so more specific labels rank first.
        double? packageTemp = MaxSensorValue(sensors, SensorType.Temperature, name =>
            name.Contains("tctl/tdie")     ? 100 :
            name.Contains("tctl")          ? 90 :
            name.Contains("tdie")          ? 85 :
            name.Contains("cpu package")   ? 80 :
            name.Contains("package")       ? 75 :
            name.Contains("die")           ? 65 :
            name.Contains("ccd")           ? 60 :
            name == "cpu"                  ? 50 :
            0);

        // Max over nullable values skips nulls and yields null when no "core max" style sensor
        // exists, which triggers the fallback below.
        double? coreMaxTemp = sensors
            .Where(sensor => sensor.SensorType == SensorType.Temperature)
            .Where(sensor => NameHasAny(sensor, "core max", "max core"))
            .Select(sensor => (double?)sensor.Value)
            .Max();

        // The fallback scores any core temperature except "max core" names, so an individual core
        // reading can stand in for the hottest core.
        if (!coreMaxTemp.HasValue)
            coreMaxTemp = MaxSensorValue(sensors, SensorType.Temperature, name =>
                name.Contains("core") && !name.Contains("max core") ? 70 : 0);

        double? packagePower = MaxSensorValue(sensors, SensorType.Power, name =>
            name.Contains("package power") ? 100 :
            name.Contains("socket")        ? 90 :
            name.Contains("cpu power")     ? 85 :
            name == "package"              ? 80 :
            0);

        double? totalLoad = MaxSensorValue(sensors, SensorType.Load, name =>
            name.Contains("total")         ? 100 :
            name == "cpu"                 ? 95 :
            name.Contains("package")       ? 90 :
            name.Contains("cpu")           ? 80 :
            0);

        // With no total-style load sensor, the mean of the "CPU Core…" loads is used instead.
        // Loads of 20, 40 and 60 give 40, and with no core loads TotalLoad stays null.
        if (!totalLoad.HasValue)
        {
            double[] coreLoads = sensors
                .Where(sensor => sensor.SensorType == SensorType.Load)
                .Where(sensor => sensor.Name.StartsWith("CPU Core", StringComparison.OrdinalIgnoreCase) &&
                                 sensor.Value.HasValue)
                .Select(sensor => (double)sensor.Value!.Value)
                .ToArray();

            if (coreLoads.Length > 0)
                totalLoad = coreLoads.Average();
        }

        double? coreVoltage = MaxSensorValue(sensors, SensorType.Voltage, name =>
            name.Contains("core") || name.Contains("vsoc") || name.Contains("svi") ? 100 :
            name.Contains("soc")      ? 75 :
            0);

        // Takes the highest value among all clock sensors whose normalised name contains "core",
        // with no ranking.
        double? highestCoreClock = sensors
            .Where(sensor => sensor.SensorType == SensorType.Clock)
            .Where(sensor => SensorName(sensor).Contains("core"))
            .Select(sensor => (double?)sensor.Value)
            .Max();

        double? busClock = MaxSensorValue(sensors, SensorType.Clock, name =>
            name.Contains("memory clock")  ? 100 :
            name.Contains("fabric clock")  ? 98 :
            name.Contains("fabric")        ? 96 :
            name.Contains("infinity")      ? 94 :
            name.Contains("uclk")          ? 92 :
            name.Contains("bus")           ? 86 :
            0);

        // Scoring prefers explicit L3 labels over CCD or CPPC clocks, and plain "cache" comes
        // last.
        double? cacheClock = MaxSensorValue(sensors, SensorType.Clock, name =>
            name.Contains("l3 cache") ? 100 :
            name.Contains("l3")       ? 98 :
            name.Contains("ccd")      ? 96 :
            name.Contains("amd cppc") ? 94 :
            name.Contains("cppc")     ? 92 :
            name.Contains("cache")    ? 90 :
            0);

        double? cpuCurrent = MaxSensorValue(sensors, SensorType.Current, name =>
            name.Contains("tdc") ? 100 :
            name.Contains("cpu") ? 95 :
            name.Contains("soc") ? 80 :
            0);

        return new AmdCpuDetectionResult
        {
            PackageTemperature = packageTemp,
            CoreMaxTemperature = coreMaxTemp,
            PackagePower = packagePower,
            TotalLoad = totalLoad,
            CoreVoltage = coreVoltage,
            HighestCoreClock = highestCoreClock,
            BusClock = busClock,
            CacheClock = cacheClock,
            CpuCurrent = cpuCurrent
        };
    }

    private static AmdGpuDetectionResult? DetectAmdGpuSensors(IHardware gpuHardware)
    {
        // This local function shadows any class-level CollectSensors. It keeps only sensors that
        // currently have a value and walks sub-hardware recursively.
        void CollectSensors(IHardware hardware, List<ISensor> destination)
        {
            destination.AddRange(hardware.Sensors.Where(sensor => sensor.Value.HasValue));

            foreach (IHardware subHardware in hardware.SubHardware)
                CollectSensors(subHardware, destination);
        }

        string name = gpuHardware.Name.ToLowerInvariant();
        // Accepted when the hardware type is AMD GPU or the name contains amd or radeon. Anything
        // else returns null.
        if (gpuHardware.HardwareType != HardwareType.GpuAmd &&
            !name.Contains("amd") &&
            !name.Contains("radeon"))
            return null;

        var sensors = new List<ISensor>();
        CollectSensors(gpuHardware, sensors);

        // The second lambda bounds plausible readings. For core temperature it passes values
        // strictly between -30 and 200, and names containing "hot" are kept out of the fuzzy rules
        // so the hot spot is not taken as the core.
        double? coreTemp = MaxSensorValue(sensors, SensorType.Temperature, name =>
            name == "gpu core"                ? 100 :
            name == "gpu temperature"         ? 98 :
            name == "gpu edge"                ? 96 :
            name == "edge temperature"        ? 94 :
            name == "edge"                    ? 92 :
            name.Contains("gpu core") &&
            !name.Contains("hot")             ? 90 :
            name.Contains("gpu temperature") &&
            !name.Contains("hot")             ? 88 :
            0, value => value > -30 && value < 200);

        // AMD exposes Hot Spot under several labels and names. Put exact Hot Spot
        // matches first.
        double? hotSpotTemp = MaxSensorValue(sensors, SensorType.Temperature, name =>
            name.Contains("memory") || name.Contains("vram")         ? 0 :
            name == "gpu hot spot" || name == "gpu hotspot"          ? 100 :
            name == "hot spot" || name == "hotspot"                  ? 98 :
            name.Contains("gpu") && name.Contains("hot spot")        ? 96 :
            name.Contains("gpu") && name.Contains("hotspot")         ? 95 :
            name.Contains("junction temperature") ||
            name == "junction"                                       ? 85 :
            0, value => value > -30 && value < 220);

        double? memoryTemp = MaxSensorValue(sensors, SensorType.Temperature, name =>
            name == "gpu memory junction"     ? 100 :
            name == "memory junction"         ? 98 :
            name == "gpu memory"              ? 96 :
            name == "gpu memory temperature"  ? 95 :
            name == "memory temperature"      ? 92 :
            name == "vram temperature"        ? 90 :
            name.Contains("memory") &&
            name.Contains("junction")         ? 88 :
            name.Contains("gpu memory")       ? 85 :
            name.Contains("vram")             ? 82 :
            0, value => value > -30 && value < 220);

        // The range check allows loads up to 100.5 so that slight overshoots above 100 are still
        // kept.
        double? totalLoad = MaxSensorValue(sensors, SensorType.Load, name =>
            name == "gpu core"           ? 100 :
            name == "gpu"                ? 98 :
            name == "graphics"           ? 96 :
            name == "d3d 3d"             ? 90 :
            name.Contains("render") &&
            !name.Contains("memory")     ? 80 :
            0, value => value >= 0 && value <= 100.5);

        // Exact board-power labels rank above package power, and ASIC and chip power score lowest.
        // Readings of 2000 W or more fail the range check.
        double? boardPower = MaxSensorValue(sensors, SensorType.Power, name =>
            name == "gpu total board power" ||
            name == "total board power"      ? 100 :
            name == "gpu board power" ||
            name == "board power"            ? 98 :
            name == "gpu package power"      ? 96 :
            name == "total graphics power"   ? 94 :
            name == "graphics power"         ? 90 :
            name == "gpu power"              ? 88 :
            name.Contains("total board")     ? 86 :
            name.Contains("board power")     ? 84 :
            name.Contains("package power")   ? 80 :
            name.Contains("asic power")      ? 60 :
            name.Contains("chip power")      ? 50 :
            0, value => value >= 0 && value < 2000);

        double? coreClock = MaxSensorValue(sensors, SensorType.Clock, name =>
            name == "gpu core"                  ? 100 :
            name == "gpu core clock"            ? 98 :
            name == "graphics clock"            ? 96 :
            name == "core clock"                ? 92 :
            name.Contains("gpu core") &&
            !name.Contains("effective")         ? 88 :
            name.Contains("graphics") &&
            !name.Contains("effective")         ? 84 :
            0, value => value >= 0 && value < 10000);

        double? memoryClock = MaxSensorValue(sensors, SensorType.Clock, name =>
            name == "gpu memory"          ? 100 :
            name == "gpu memory clock"    ? 98 :
            name == "memory clock"        ? 95 :
            name == "vram clock"          ? 92 :
            name.Contains("gpu memory") &&
            !name.Contains("effective")    ? 88 :
            name.Contains("memory clock") &&
            !name.Contains("effective")    ? 85 :
            0, value => value >= 0 && value < 30000);

        double? coreVoltage = MaxSensorValue(sensors, SensorType.Voltage, name =>
            name == "gpu core"                 ? 100 :
            name == "gpu core voltage"         ? 98 :
            name == "vddc"                     ? 96 :
            name == "gpu voltage"              ? 92 :
            name == "graphics voltage"         ? 90 :
            name.Contains("gpu core") &&
            name.Contains("voltage")           ? 88 :
            name.Contains("vddc")              ? 86 :
            0, value => value > 0 && value < 5);

        // The fuzzy "gpu fan" rule rejects any name containing "2", so a second fan cannot be
        // picked through that rule. Exact first-fan names still rank higher.
        double? fanRpm = MaxSensorValue(sensors, SensorType.Fan, name =>
            name == "gpu fan" ||
            name == "gpu"                      ? 100 :
            name == "gpu fan 1" ||
            name == "gpu fan #1"               ? 98 :
            name == "fan 1" ||
            name == "fan #1"                   ? 92 :
            name.Contains("gpu fan") &&
            !name.Contains("2") &&
            !name.Contains("#2")               ? 88 :
            name == "fan"                      ? 80 :
            0, value => value >= 0 && value < 20000);

        // Uses the same name scoring as the RPM pick but over Control sensors, so the duty
        // percentage follows the same fan label, with values up to 100.5 allowed.
        double? fanPercent = MaxSensorValue(sensors, SensorType.Control, name =>
            name == "gpu fan" ||
            name == "gpu"                      ? 100 :
            name == "gpu fan 1" ||
            name == "gpu fan #1"               ? 98 :
            name == "fan 1" ||
            name == "fan #1"                   ? 92 :
            name.Contains("gpu fan") &&
            !name.Contains("2") &&
            !name.Contains("#2")               ? 88 :
            name == "fan"                      ? 80 :
            0, value => value >= 0 && value <= 100.5);

        return new AmdGpuDetectionResult
        {
            CoreTemperature = coreTemp,
            MemoryTemperature = memoryTemp,
            HotSpotTemperature = hotSpotTemp,
            TotalLoad = totalLoad,
            BoardPower = boardPower,
            CoreClock = coreClock,
            MemoryClock = memoryClock,
            CoreVoltage = coreVoltage,
            FanRpm = fanRpm,
            FanPercent = fanPercent
        };
    }

    /// <summary>
    /// Accepts any temperature sensor whose normalised name contains one of the max-core phrases,
    /// including "cpu max".
    /// </summary>
    private static bool IsCpuCoreMaxTempSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;

        return NameHasAny(sensor, "core max", "max core", "maximum core", "cpu max");
    }
}
