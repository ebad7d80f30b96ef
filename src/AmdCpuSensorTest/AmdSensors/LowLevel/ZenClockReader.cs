using AmdCpuSensorTest.AmdSensors.Providers;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Derives the Zen reference (bus) clock: the TSC runs at the P0 frequency, which P-state 0
/// defines for a 100 MHz reference, so the measured TSC rate over the P0 multiplier is the actual
/// reference clock.
/// </summary>
public sealed class ZenClockReader
{
    // P-state 0 definition (PStateDef[0]); same FID/DID layout as the HW P-state status.
    private const uint MSR_PSTATE_0 = 0xC0010064;

    private readonly AmdCpuInfo _cpuInfo;
    private readonly MsrReader _msrReader;

    public ZenClockReader(AmdCpuInfo cpuInfo, MsrReader msrReader)
    {
        _cpuInfo = cpuInfo ?? throw new ArgumentNullException(nameof(cpuInfo));
        _msrReader = msrReader ?? throw new ArgumentNullException(nameof(msrReader));
    }

    public bool IsAvailable =>
        _msrReader.IsAvailable && _cpuInfo.Family is 0x17 or 0x19 or 0x1A;

    /// <summary>
    /// For example, a TSC of 3412 MHz with P0 at 3400 MHz gives 100.35 MHz. Values outside
    /// 25–500 MHz are refused.
    /// </summary>
    public bool TryGetBusClockMHz(out float busClockMHz)
    {
        busClockMHz = 0;

        if (!IsAvailable ||
            !_msrReader.TryRead(MSR_PSTATE_0, out ulong pstate0) ||
            ZenAmdSensorProvider.DecodeZenClockMHz(pstate0, _cpuInfo.Family, _cpuInfo.Model) is not float p0MHz ||
            !TscClockReader.TryGetTscFrequencyMHz(out double tscMHz))
        {
            return false;
        }

        double busClock = tscMHz * 100.0 / p0MHz;
        if (busClock < 25 || busClock > 500)
        {
            return false;
        }

        busClockMHz = (float)busClock;
        return true;
    }
}
