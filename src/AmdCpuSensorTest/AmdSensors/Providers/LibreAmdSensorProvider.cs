/*
 * Wraps a LibreHardwareMonitor Computer to find the AMD CPU device and copy its sensor values into
 * a shared snapshot. Initialize opens the Computer with CPU monitoring enabled and keeps the first
 * CPU hardware whose name matches one of several AMD-related words. IsAvailable is set only when
 * such a device is found. Each Update refreshes that device and its sub-hardware, flattens every
 * sensor into the Readings list, and maps selected load, temperature, power and bus-clock readings
 * onto snapshot fields that are still empty. LibreSensorReading is the flat record stored in that
 * list and formats itself for display.
 */
using AmdCpuSensorTest.AmdSensors;
using LibreHardwareMonitor.Hardware;

namespace AmdCpuSensorTest.AmdSensors.Providers;

public sealed class LibreAmdSensorProvider : IAmdSensorProvider
{
    private readonly List<string> _errors = new();
    /// <summary>
    /// Rebuilt on every Update and exposed through Readings. Its order follows the hardware tree,
    /// and that order decides which reading wins in ApplyBasicSnapshotMapping.
    /// </summary>
    private readonly List<LibreSensorReading> _readings = new();

    private Computer? _computer;
    private IHardware? _amdCpu;

    public string Name => "LibreHardwareMonitor";
    public bool IsAvailable { get; private set; }
    public IReadOnlyList<string> Errors => _errors;
    public IReadOnlyList<LibreSensorReading> Readings => _readings;

    /// <summary>
    /// Clears both errors and readings. A processor that is not AMD stops before any Computer is
    /// created.
    /// </summary>
    public void Initialize(AmdCpuInfo cpuInfo)
    {
        _errors.Clear();
        _readings.Clear();

        IsAvailable = false;
        _amdCpu = null;

        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        try
        {
            _computer = new Computer
            {
                IsCpuEnabled = true
            };

            _computer.Open();

            foreach (var hardware in _computer.Hardware)
            {
                if (hardware.HardwareType != HardwareType.Cpu)
                    continue;

                // Each CPU device is refreshed once before its name is tested. The search stops at
                // the first match, so when several devices match, only the first is used.
                hardware.Update();

                if (IsAmdCpuHardware(hardware))
                {
                    _amdCpu = hardware;
                    break;
                }
            }

            // When no device matches, the opened Computer stays in _computer and is released only
            // by Dispose.
            if (_amdCpu is null)
            {
                _errors.Add("LibreHardwareMonitor did not expose an AMD CPU hardware device.");
                return;
            }

            IsAvailable = true;
        }
        catch (Exception ex)
        {
            _errors.Add("LibreHardwareMonitor initialization failed: " + ex.Message);
        }
    }

    public void Update(AmdCpuSensorSnapshot snapshot)
    {
        // Readings are cleared even when the provider is unavailable, so Readings is empty after
        // such a call.
        _readings.Clear();

        if (!IsAvailable || _amdCpu is null)
            return;

        try
        {
            // Refreshing comes before collection so that the copied values come from this refresh.
            UpdateHardwareRecursive(_amdCpu);
            CollectSensorsRecursive(_amdCpu);
            ApplyBasicSnapshotMapping(snapshot);
        }
        catch (Exception ex)
        {
            _errors.Add("LibreHardwareMonitor update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Performs a case-insensitive substring test against a fixed word list, so any name containing
    /// "fx" anywhere also matches. A null name is treated as empty and never matches.
    /// </summary>
    private static bool IsAmdCpuHardware(IHardware hardware)
    {
        string name = hardware.Name ?? string.Empty;

        return name.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Athlon", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Phenom", StringComparison.OrdinalIgnoreCase)
            || name.Contains("FX", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Works depth-first: each parent is refreshed before its sub-hardware.
    /// </summary>
    private static void UpdateHardwareRecursive(IHardware hardware)
    {
        hardware.Update();

        foreach (var sub in hardware.SubHardware)
            UpdateHardwareRecursive(sub);
    }

    /// <summary>
    /// Adds a parent's sensors before those of its sub-hardware, depth-first. Null names become
    /// empty strings, and null values stay null.
    /// </summary>
    private void CollectSensorsRecursive(IHardware hardware)
    {
        foreach (var sensor in hardware.Sensors)
        {
            _readings.Add(new LibreSensorReading
            {
                HardwareName = hardware.Name ?? string.Empty,
                Name = sensor.Name ?? string.Empty,
                SensorType = sensor.SensorType,
                Value = sensor.Value
            });
        }

        foreach (var sub in hardware.SubHardware)
            CollectSensorsRecursive(sub);
    }

    /// <summary>
    /// Every assignment uses ??=, so the first reading with a value wins for each field, and
    /// anything already on the snapshot is left unchanged. Readings without a value are skipped
    /// entirely.
    /// </summary>
    private void ApplyBasicSnapshotMapping(AmdCpuSensorSnapshot snapshot)
    {
        foreach (var reading in _readings)
        {
            if (!reading.Value.HasValue)
                continue;

            float value = reading.Value.Value;

            if (reading.SensorType == SensorType.Load &&
                reading.Name.Equals("CPU Total", StringComparison.OrdinalIgnoreCase))
            {
                snapshot.TotalLoadPercent ??= value;
                continue;
            }

            if (reading.SensorType == SensorType.Temperature)
            {
                // A combined "Tctl/Tdie" reading fills the package, Tctl and Tdie fields. For
                // example, if it comes first at 45 and an exact "Tdie" reading of 43 follows, Tdie
                // stays 45. Exact "Tctl" and "Tdie" names also fill the package field if it is
                // still empty, and "CPU Package" fills only the package field.
                if (reading.Name.Contains("Tctl/Tdie", StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.PackageTemperatureC ??= value;
                    snapshot.TctlTemperatureC ??= value;
                    snapshot.TdieTemperatureC ??= value;
                }
                else if (reading.Name.Equals("Tctl", StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.TctlTemperatureC ??= value;
                    snapshot.PackageTemperatureC ??= value;
                }
                else if (reading.Name.Equals("Tdie", StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.TdieTemperatureC ??= value;
                    snapshot.PackageTemperatureC ??= value;
                }
                else if (reading.Name.Contains("CPU Package", StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.PackageTemperatureC ??= value;
                }

                continue;
            }

            if (reading.SensorType == SensorType.Power)
            {
                // "Package" is tested before "Cores" and "SoC", so a name containing both
                // "Package" and "Cores" goes to package power. Power readings that match none of
                // these words are ignored.
                if (reading.Name.Contains("Package", StringComparison.OrdinalIgnoreCase))
                    snapshot.PackagePowerW ??= value;
                else if (reading.Name.Contains("Cores", StringComparison.OrdinalIgnoreCase))
                    snapshot.CorePowerW ??= value;
                else if (reading.Name.Contains("SoC", StringComparison.OrdinalIgnoreCase))
                    snapshot.SocPowerW ??= value;

                continue;
            }

            // Bus Speed is the only clock reading mapped; other clock sensors remain visible only
            // through Readings.
            if (reading.SensorType == SensorType.Clock &&
                reading.Name.Contains("Bus Speed", StringComparison.OrdinalIgnoreCase))
            {
                snapshot.BusClockMHz ??= value;
            }
        }
    }

    /// <summary>
    /// Close failures are discarded. Dropping the device reference makes Update return early, but
    /// the readings from the last update stay in the list.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _computer?.Close();
        }
        catch
        {
        }

        _computer = null;
        _amdCpu = null;
        IsAvailable = false;
    }
}

/// <summary>
/// Holds one sensor's values as captured during collection. Because Value is a nullable float, it
/// does not change when the sensor later refreshes.
/// </summary>
public sealed class LibreSensorReading
{
    public string HardwareName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public SensorType SensorType { get; set; }
    public float? Value { get; set; }

    public override string ToString()
    {
        // Prints up to three decimals using the current culture, so 42.12345 prints as 42.123 and
        // 40 prints as 40. A missing value prints N/A.
        string valueText = Value.HasValue ? Value.Value.ToString("0.###") : "N/A";
        return $"{HardwareName} | {SensorType} | {Name} = {valueText}";
    }
}
