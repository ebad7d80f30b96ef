/*
 * Provides SMN register reads through a single AmdFamily17 wrapper, which is created only for AMD
 * families 17h, 19h and 1Ah. IsAvailable and BackendName record whether the wrapper was created or
 * why not. Exceptions from reads and from Close are caught and turned into a false return or
 * ignored.
 */
using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// SMN access implementation using LibreHardwareMonitor's AmdFamily17 PawnIO wrapper.
///
/// Passive package integration. No PawnIO system module or driver file is copied.
/// </summary>
public sealed class PawnIoSmnAccess : ISmnAccess, IDisposable
{
    private readonly AmdFamily17? _family17;

    public bool IsAvailable { get; }
    public string BackendName { get; }

    public PawnIoSmnAccess(AmdCpuInfo cpuInfo)
    {
        if (cpuInfo == null)
        {
            throw new ArgumentNullException(nameof(cpuInfo));
        }

        if (!cpuInfo.IsAmd)
        {
            BackendName = "PawnIO SMN - unsupported vendor";
            IsAvailable = false;
            return;
        }

        // Any other AMD family, such as 0x15, stops here with the wrapper left null and no PawnIO
        // call made.
        if (cpuInfo.Family != 0x17 &&
            cpuInfo.Family != 0x19 &&
            cpuInfo.Family != 0x1A)
        {
            BackendName = $"PawnIO SMN - unsupported AMD Family {cpuInfo.Family:X}h";
            IsAvailable = false;
            return;
        }

        try
        {
            _family17 = new AmdFamily17();
            BackendName = $"PawnIO SMN AMD Family {cpuInfo.Family:X}h";
            IsAvailable = true;
        }
        catch
        {
            BackendName = "PawnIO SMN initialization failed";
            IsAvailable = false;
        }
    }

    public bool TryRead(uint address, out uint value)
    {
        value = 0;

        // IsAvailable becomes true only after the wrapper is assigned, so for a constructed
        // instance both checks agree.
        if (!IsAvailable || _family17 == null)
        {
            return false;
        }

        try
        {
            value = _family17.ReadSmn(address);
            return true;
        }
        catch
        {
            // Resets value so a caller that ignores the false return still sees 0.
            value = 0;
            return false;
        }
    }

    public void Dispose()
    {
        try
        {
            _family17?.Close();
        }
        catch
        {
        }
    }
}
