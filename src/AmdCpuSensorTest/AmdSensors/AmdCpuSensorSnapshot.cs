/*
 * Collects one polling cycle's readings as nullable values and per-core or per-CCD lists.
 * AmdLegacySensorEngine creates one, passes it to each kept provider's Update in priority order,
 * and only then publishes it with Volatile.Write. TryGetSnapshot therefore returns a snapshot
 * whose cycle has finished. Nothing carries over from the previous cycle, so a missing reading
 * shows as null rather than as a stale value.
 */
namespace AmdCpuSensorTest.AmdSensors;

/// <summary>
/// One polling cycle's readings. Providers fill it in priority order, most of them with ??=, so the
/// engine hands every cycle a fresh snapshot. A value that no provider could read stays null.
/// </summary>
public sealed class AmdCpuSensorSnapshot
{
    /// <summary>
    /// Maps property name to source. SetSource overwrites an existing key, so each name keeps only
    /// the last source noted for it.
    /// </summary>
    private readonly Dictionary<string, string> _sources = new();

    public float? PackageTemperatureC { get; set; }
    public float? TctlTemperatureC { get; set; }
    public float? TdieTemperatureC { get; set; }
    public float? CcdAverageTemperatureC { get; set; }
    public float? CcdMaxTemperatureC { get; set; }
    /// <summary>
    /// These lists are getter-only and empty at creation, so providers add entries rather than
    /// replace the list. A null entry can hold the place of a core or CCD with no reading and keep
    /// later indices aligned.
    /// </summary>
    public List<float?> CcdTemperaturesC { get; } = new();
    public List<float?> CoreTemperaturesC { get; } = new();

    public float? PackagePowerW { get; set; }
    public float? CorePowerW { get; set; }
    public float? SocPowerW { get; set; }
    public List<float?> CorePowersW { get; } = new();

    public float? PptPowerW { get; set; }
    public float? PptLimitW { get; set; }
    public float? PptPercent { get; set; }
    public float? TdcCurrentA { get; set; }
    public float? TdcLimitA { get; set; }
    public float? TdcPercent { get; set; }
    public float? EdcCurrentA { get; set; }
    public float? EdcLimitA { get; set; }
    public float? EdcPercent { get; set; }

    /// <summary>
    /// The Telemetry values use the same names as SmuMetrics' CpuPowerW through SocCurrentA. They
    /// are kept apart from PackagePowerW, CorePowerW and SocPowerW, so both kinds of reading can be
    /// shown side by side.
    /// </summary>
    public float? CpuTelemetryPowerW { get; set; }
    public float? SocTelemetryPowerW { get; set; }
    public float? CpuTelemetryVoltageV { get; set; }
    public float? SocTelemetryVoltageV { get; set; }
    public float? CpuTelemetryCurrentA { get; set; }
    public float? SocTelemetryCurrentA { get; set; }

    public float? ThermalLimitC { get; set; }
    public float? ThermalLimitPercent { get; set; }

    public float? PeakClockMHz { get; set; }
    public float? AverageCoreClockMHz { get; set; }
    public float? AverageEffectiveClockMHz { get; set; }
    public float? EffectiveClockMHz { get; set; }
    public float? BusClockMHz { get; set; }
    public float? FclkMHz { get; set; }
    public float? MemoryClockMHz { get; set; }
    public List<float?> CoreClocksMHz { get; } = new();
    public List<float?> CoreEffectiveClocksMHz { get; } = new();

    public float? CoreVoltageV { get; set; }
    public float? CoreVidV { get; set; }
    public float? SocVoltageV { get; set; }
    public float? NorthbridgeVoltageV { get; set; }
    public List<float?> CoreVidsV { get; } = new();

    public float? TotalLoadPercent { get; set; }

    /// <summary>Notes where a value came from, by property name.</summary>
    public void SetSource(string propertyName, string source) => _sources[propertyName] = source;
}
