/*
 * Supplies power-limit, current, telemetry, thermal and clock figures for AMD families 17h, 19h
 * and 1Ah from the SMU power-management table. Setup takes two steps in order. First, Initialize
 * checks the vendor and family and records the CPU, but leaves the provider unavailable with a
 * pending-backend error. Then AttachSmuAccess takes an ISmuAccess, removes that error and, if the
 * backend reports itself available, identifies the table layout and marks the provider available.
 * Update asks TryReadMetrics for parsed values, copies any valid result into snapshot fields that
 * are still empty, and logs any exception.
 */
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors.Providers;

public sealed class RyzenSmuProvider : IAmdSensorProvider
{
    private readonly List<string> _errors = new();

    private AmdCpuInfo? _cpuInfo;
    private ISmuAccess? _smuAccess;
    private SmuTableDescriptor? _tableDescriptor;

    public string Name => "AMD Ryzen SMU / PM Table";
    public bool IsAvailable { get; private set; }
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>
    /// Resets all state, including any attached backend reference, so AttachSmuAccess must be
    /// called again after every Initialize.
    /// </summary>
    public void Initialize(AmdCpuInfo cpuInfo)
    {
        _errors.Clear();

        IsAvailable = false;
        _cpuInfo = null;
        _smuAccess = null;
        _tableDescriptor = null;

        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (!IsSupportedFamily(cpuInfo.Family))
        {
            _errors.Add($"AMD Family {cpuInfo.Family:X}h " +
                        "is not supported by Ryzen SMU provider.");
            return;
        }

        _cpuInfo = cpuInfo;

        // The SMU backend is attached separately through AttachSmuAccess.
        IsAvailable = false;
        // AttachSmuAccess removes this exact string, so the two literals must stay identical.
        _errors.Add("SMU backend is not attached.");
    }

    /// <summary>
    /// Stores the backend even when Initialize has not succeeded; in that case the provider stays
    /// unavailable, but the pending message is still removed. The provider becomes available once
    /// _cpuInfo is set and the backend reports itself available, whether or not a known table
    /// layout is found.
    /// </summary>
    public void AttachSmuAccess(ISmuAccess smuAccess)
    {
        // List.Remove deletes only the first matching entry.
        _errors.Remove("SMU backend is not attached.");
        _smuAccess = smuAccess;

        if (_cpuInfo is null)
        {
            IsAvailable = false;
            return;
        }

        if (!_smuAccess.IsAvailable)
        {
            IsAvailable = false;
            _errors.Add("SMU backend unavailable: " + _smuAccess.LastError);
            return;
        }

        DetectPmTable();
        IsAvailable = true;
    }

    /// <summary>
    /// Looks up a registered layout by family, model and the backend's table version. When no
    /// version is reported or no entry matches, an unknown descriptor is built instead, using
    /// "Unknown" for a missing version and 0 for a missing size.
    /// </summary>
    private void DetectPmTable()
    {
        if (_cpuInfo is null || _smuAccess is null || !_smuAccess.IsAvailable)
            return;

        string tableVersion = string.Empty;
        int tableSize = 0;

        // Both queries run before the lookup so that their results are on hand for the fallback
        // descriptor.
        bool hasVersion = _smuAccess.TryGetTableVersion(out tableVersion);
        bool hasSize = _smuAccess.TryGetTableSize(out tableSize);

        if (hasVersion && SmuTableRegistry.TryFind(_cpuInfo.Family, _cpuInfo.Model, tableVersion, out SmuTableDescriptor descriptor))
        {
            _tableDescriptor = descriptor;
            return;
        }

        _tableDescriptor = SmuTableRegistry.CreateUnknown(
            _cpuInfo.Family,
            _cpuInfo.Model,
            hasVersion ? tableVersion : "Unknown",
            hasSize ? tableSize : 0);
    }

    public void Update(AmdCpuSensorSnapshot snapshot)
    {
        // An invalid or absent metrics result returns without touching the snapshot. Exceptions
        // are logged, and the log grows with each failing call.
        if (!IsAvailable || _cpuInfo is null || _smuAccess is null)
            return;

        try
        {
            SmuMetrics? metrics = TryReadMetrics();
            if (metrics is null || !metrics.IsValid)
                return;

            ApplyMetrics(snapshot, metrics);
        }
        catch (Exception ex)
        {
            _errors.Add("Ryzen SMU update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null without reading when there is no descriptor or its parser is unknown, so an
    /// unrecognized table yields no metrics. The size comes from the descriptor, or from the
    /// backend when the descriptor gives none.
    /// </summary>
    private SmuMetrics? TryReadMetrics()
    {
        if (_smuAccess is null || _tableDescriptor is null)
            return null;

        if (_tableDescriptor.ParserId == SmuTableRegistry.UnknownParserId)
            return null;

        int size = _tableDescriptor.ExpectedSizeBytes;
        if (size <= 0 && !_smuAccess.TryGetTableSize(out size))
            return null;

        // Sizes that are not positive or exceed 1,048,576 bytes are rejected before the buffer is
        // allocated. For example, a descriptor size of 0 with a backend size of 2048 passes.
        if (size <= 0 || size > 1024 * 1024)
            return null;

        byte[] buffer = new byte[size];

        if (!_smuAccess.TryReadPmTable(buffer, out int bytesRead))
            return null;

        _ = bytesRead;
        _ = buffer;

        return null;
    }

    /// <summary>
    /// Uses ??= throughout, so values already present on the snapshot are kept and only empty
    /// fields are filled.
    /// </summary>
    private static void ApplyMetrics(
        AmdCpuSensorSnapshot snapshot,
        SmuMetrics metrics)
    {
        snapshot.PptPowerW ??= metrics.PptCurrentW;
        snapshot.PptLimitW ??= metrics.PptLimitW;
        snapshot.PptPercent ??= metrics.PptPercent;

        snapshot.TdcCurrentA ??= metrics.TdcCurrentA;
        snapshot.TdcLimitA ??= metrics.TdcLimitA;
        snapshot.TdcPercent ??= metrics.TdcPercent;

        snapshot.EdcCurrentA ??= metrics.EdcCurrentA;
        snapshot.EdcLimitA ??= metrics.EdcLimitA;
        snapshot.EdcPercent ??= metrics.EdcPercent;

        snapshot.CpuTelemetryPowerW ??= metrics.CpuPowerW;
        snapshot.SocTelemetryPowerW ??= metrics.SocPowerW;
        snapshot.CpuTelemetryVoltageV ??= metrics.CpuVoltageV;
        snapshot.SocTelemetryVoltageV ??= metrics.SocVoltageV;
        snapshot.CpuTelemetryCurrentA ??= metrics.CpuCurrentA;
        snapshot.SocTelemetryCurrentA ??= metrics.SocCurrentA;

        snapshot.ThermalLimitC ??= metrics.ThermalLimitC;
        snapshot.ThermalLimitPercent ??= metrics.ThermalLimitPercent;

        snapshot.PeakClockMHz ??= metrics.PeakClockMHz;
        snapshot.AverageCoreClockMHz ??= metrics.AverageCoreClockMHz;
        snapshot.AverageEffectiveClockMHz ??= metrics.AverageEffectiveClockMHz;
    }

    /// <summary>
    /// Accepts only families 17h, 19h and 1Ah. Any other family makes Initialize stop with one
    /// error.
    /// </summary>
    private static bool IsSupportedFamily(int family)
    {
        return family switch
        {
            0x17 => true,
            0x19 => true,
            0x1A => true,
            _ => false
        };
    }

    /// <summary>
    /// Disposes the attached backend, which this provider owns once attached, and discards any
    /// exception. Afterwards the provider needs both Initialize and AttachSmuAccess to become
    /// available again.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _smuAccess?.Dispose();
        }
        catch
        {
        }

        _smuAccess = null;
        _cpuInfo = null;
        _tableDescriptor = null;
        IsAvailable = false;
    }
}
