/*
 * Holds the values from one PM-table read as init-only properties, so a result cannot change once
 * it is built. Any value may be null.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Limits and telemetry parsed from one read of the SMU PM table.
/// </summary>
public sealed class SmuMetrics
{
    /// <summary>
    /// IsValid defaults to false, so a result built without setting it reads as invalid.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// PPT, TDC and EDC each carry a current value, a limit and a percent, stored separately and
    /// not derived here.
    /// </summary>
    public float? PptCurrentW { get; init; }
    public float? PptLimitW { get; init; }
    public float? PptPercent { get; init; }
    public float? TdcCurrentA { get; init; }
    public float? TdcLimitA { get; init; }
    public float? TdcPercent { get; init; }
    public float? EdcCurrentA { get; init; }
    public float? EdcLimitA { get; init; }
    public float? EdcPercent { get; init; }

    public float? CpuPowerW { get; init; }
    public float? SocPowerW { get; init; }
    public float? CpuVoltageV { get; init; }
    public float? SocVoltageV { get; init; }
    public float? CpuCurrentA { get; init; }
    public float? SocCurrentA { get; init; }

    public float? ThermalLimitC { get; init; }
    public float? ThermalLimitPercent { get; init; }

    public float? PeakClockMHz { get; init; }
    public float? AverageCoreClockMHz { get; init; }
    public float? AverageEffectiveClockMHz { get; init; }
}
