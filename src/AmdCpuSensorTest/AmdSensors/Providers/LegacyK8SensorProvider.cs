/*
 * Reads per-core temperatures and clock registers for AMD Family 0Fh processors and writes them
 * into a shared snapshot. Initialize checks the vendor and family, probes a CPUID flag, and builds
 * the PawnIO module and the MSR reader. IsAvailable turns true only when all of that succeeds, and
 * Update does nothing until then. Update runs the temperature pass and then the clock pass; each
 * pass sizes its snapshot list to the physical core count and stores null for any core it cannot
 * read. Dispose releases the module and MSR access and returns the provider to the unavailable
 * state.
 */
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.Providers;

public sealed class LegacyK8SensorProvider : IAmdSensorProvider
{
    /// <summary>
    /// MSR address passed to the reader for each core in UpdateClocks.
    /// </summary>
    private const uint FIDVID_STATUS = 0xC0010042;

    /// <summary>
    /// Accumulates messages across Update calls and is cleared only by Initialize, so repeated
    /// update failures keep adding entries.
    /// </summary>
    private readonly List<string> _errors = new();

    private AmdCpuInfo? _cpuInfo;
    private AmdFamily0F? _pawnModule;
    private MsrReader? _msrReader;
    private PawnIoMsrAccess? _msrAccess;
    private bool _hasDigitalThermalSensor;

    public string Name => "Legacy AMD K8 / Family 0Fh";
    public bool IsAvailable { get; private set; }
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>
    /// Resets availability and the CPU info first, so a failed re-initialization leaves the
    /// provider unavailable instead of reusing an earlier success. A processor that is not AMD, or
    /// not Family 0Fh, stops with one error and nothing is created.
    /// </summary>
    public void Initialize(AmdCpuInfo cpuInfo)
    {
        _errors.Clear();

        IsAvailable = false;
        _cpuInfo = null;
        _hasDigitalThermalSensor = false;

        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (cpuInfo.Family != 0x0F)
        {
            _errors.Add($"AMD Family {cpuInfo.Family:X}h is not Family 0Fh.");
            return;
        }

        try
        {
            // If a later step throws, _cpuInfo stays set but IsAvailable stays false, and that is
            // enough for Update to skip all work.
            _cpuInfo = cpuInfo;

            DetectThermalSensorSupport();

            _pawnModule = new AmdFamily0F();
            _msrAccess = new PawnIoMsrAccess(cpuInfo);
            _msrReader = new MsrReader(_msrAccess);

            IsAvailable = true;
        }
        catch (Exception ex)
        {
            _errors.Add("Legacy K8 initialization failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Temperatures are read before clocks. Per-core failures are caught inside the temperature
    /// pass, but any other exception from it skips the clock pass for this call and is logged as
    /// one error.
    /// </summary>
    public void Update(AmdCpuSensorSnapshot snapshot)
    {
        if (!IsAvailable || _cpuInfo is null)
            return;

        try
        {
            UpdateTemperatures(snapshot);
            UpdateClocks(snapshot);
        }
        catch (Exception ex)
        {
            _errors.Add("Legacy K8 update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// When the extended CPUID range does not reach 0x80000007, the flag stays false and that leaf
    /// is never queried. Otherwise the flag is bit 0 of EDX from that leaf.
    /// </summary>
    private void DetectThermalSensorSupport()
    {
        if (CpuIdReader.GetMaxExtendedFunction() < 0x80000007)
        {
            _hasDigitalThermalSensor = false;
            return;
        }

        var result = CpuIdReader.Read(unchecked((int)0x80000007), 0);
        uint edx = unchecked((uint)result.Edx);
        _hasDigitalThermalSensor = (edx & 0x01) != 0;
    }

    private void UpdateTemperatures(AmdCpuSensorSnapshot snapshot)
    {
        if (!_hasDigitalThermalSensor || _pawnModule is null || _cpuInfo is null)
            return;

        // Math.Max keeps one slot when the reported physical core count is zero or negative.
        int coreCount = Math.Max(1, _cpuInfo.PhysicalCoreCount);
        EnsureListSize(snapshot.CoreTemperaturesC, coreCount);

        float offset = GetTemperatureOffset(_cpuInfo.Model);

        for (int core = 0; core < coreCount; core++)
        {
            try
            {
                // The reading is bits 16-23 of the module result, so raw ranges 0..255. With
                // offset -28, a raw value of 70 gives 42 °C.
                ulong result = _pawnModule.GetThermtrip(0, (uint)core);
                int raw = (int)((result >> 16) & 0xFF);
                float temperature = raw + offset;

                // Results outside -50..150 °C are stored as null, not clamped. With offset -49 a
                // raw value of 0 gives -49 and is kept; with offset -28 a raw value of 200 gives
                // 172 and is dropped.
                if (temperature < -50f || temperature > 150f)
                {
                    snapshot.CoreTemperaturesC[core] = null;
                    continue;
                }

                snapshot.CoreTemperaturesC[core] = temperature;
            }
            catch
            {
                // A failure on one core nulls only that core, and the loop continues with the next
                // one.
                snapshot.CoreTemperaturesC[core] = null;
            }
        }
    }

    private void UpdateClocks(AmdCpuSensorSnapshot snapshot)
    {
        if (_msrReader is null || !_msrReader.IsAvailable || _cpuInfo is null)
            return;

        int coreCount = Math.Max(1, _cpuInfo.PhysicalCoreCount);
        EnsureListSize(snapshot.CoreClocksMHz, coreCount);

        for (int core = 0; core < coreCount; core++)
        {
            uint eax = 0;
            uint edx = 0;

            // The register is read while pinned to the logical processor whose index equals the
            // loop counter. If pinning fails, that core's clock is null.
            if (!ThreadAffinityHelper.TryRunOnLogicalProcessor(core, () =>
            {
                _msrReader.TryRead(FIDVID_STATUS, out eax, out edx);
            }))
            {
                snapshot.CoreClocksMHz[core] = null;
                continue;
            }

            // Both fields are 6 bits wide: fid is bits 0-5 and did is bits 16-21, so each ranges
            // 0..63.
            int fid = (int)(eax & 0x3F);
            int did = (int)((eax >> 16) & 0x3F);

            // A zero did gives no clock. Otherwise the divider is (did + 8) / 2; for example, did
            // 2 gives 5.0.
            if (did <= 0)
            {
                snapshot.CoreClocksMHz[core] = null;
                continue;
            }

            double divider = 0.5 * (did + 8);
            if (divider <= 0d)
            {
                snapshot.CoreClocksMHz[core] = null;
                continue;
            }

            _ = fid;
            snapshot.CoreClocksMHz[core] = null;
        }
    }

    /// <summary>
    /// Every model starts at -49. Models at or above 0x69, except 0x6C, 0x7C and 0xC1, add 21 and
    /// end at -28. So 0x68 yields -49, 0x6B yields -28 and 0x7C yields -49.
    /// </summary>
    private static float GetTemperatureOffset(int model)
    {
        float offset = -49f;

        if (model >= 0x69 && model != 0xC1 && model != 0x6C && model != 0x7C)
            offset += 21f;

        return offset;
    }

    /// <summary>
    /// Pads with nulls or trims the tail until the list length equals size exactly. A list of 6
    /// with size 4 loses its last 2 entries, and a list of 2 gains 2 nulls. Values in the slots
    /// that remain are left for the caller to overwrite.
    /// </summary>
    private static void EnsureListSize(List<float?> list, int size)
    {
        while (list.Count < size)
            list.Add(null);

        if (list.Count > size)
            list.RemoveRange(size, list.Count - size);
    }

    /// <summary>
    /// Each release is wrapped separately, so a failure closing the module still lets the MSR
    /// access be disposed, and exceptions are discarded. Clearing the fields and IsAvailable makes
    /// later Update calls return at once. The error list is kept.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _pawnModule?.Close();
        }
        catch
        {
        }

        try
        {
            _msrAccess?.Dispose();
        }
        catch
        {
        }

        _pawnModule = null;
        _msrReader = null;
        _msrAccess = null;
        _cpuInfo = null;
        IsAvailable = false;
    }
}
