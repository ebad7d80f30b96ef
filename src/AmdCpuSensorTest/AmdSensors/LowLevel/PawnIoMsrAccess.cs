/*
 * Picks one PawnIO AMD family wrapper at construction, from the CPU family reported by AmdCpuInfo,
 * and routes every MSR read to it. IsAvailable and BackendName record which wrapper was chosen or
 * why none was. Reads and disposal swallow exceptions, so failures show up only as a false return
 * or as a reason string in BackendName.
 */
using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// MSR access implementation using LibreHardwareMonitor's PawnIO wrappers.
///
/// This is passive API integration. No PawnIO module or driver file is copied into this project.
/// </summary>
public sealed class PawnIoMsrAccess : IMsrAccess, IDisposable
{
    /// <summary>
    /// When IsAvailable is true exactly one of these three is set; all stay null for a non-AMD CPU,
    /// an unmapped family or a failed wrapper constructor.
    /// </summary>
    private readonly AmdFamily0F? _family0F;
    private readonly AmdFamily10? _family10;
    private readonly AmdFamily17? _family17;

    public bool IsAvailable { get; }
    public string BackendName { get; }

    public PawnIoMsrAccess(AmdCpuInfo cpuInfo)
    {
        if (cpuInfo == null)
        {
            throw new ArgumentNullException(nameof(cpuInfo));
        }

        if (!cpuInfo.IsAmd)
        {
            BackendName = "PawnIO - unsupported vendor";
            IsAvailable = false;
            return;
        }

        try
        {
            // Families are matched as hex values, so 0x19 selects AmdFamily17 and BackendName
            // becomes "PawnIO AMD Family 19h"; families such as 0x13 and 0x18 are not listed and
            // fall to the default case.
            switch (cpuInfo.Family)
            {
                case 0x0F:
                    _family0F = new AmdFamily0F();
                    BackendName = "PawnIO AMD Family 0Fh";
                    IsAvailable = true;
                    break;

                case 0x10:
                case 0x11:
                case 0x12:
                case 0x14:
                case 0x15:
                case 0x16:
                    _family10 = new AmdFamily10();
                    BackendName = $"PawnIO AMD Family {cpuInfo.Family:X}h";
                    IsAvailable = true;
                    break;

                case 0x17:
                case 0x19:
                case 0x1A:
                    _family17 = new AmdFamily17();
                    BackendName = $"PawnIO AMD Family {cpuInfo.Family:X}h";
                    IsAvailable = true;
                    break;

                default:
                    BackendName = $"PawnIO - unsupported AMD Family {cpuInfo.Family:X}h";
                    IsAvailable = false;
                    break;
            }
        }
        catch
        {
            // Any exception from creating a wrapper ends here with every wrapper field still null,
            // so TryRead will return false.
            BackendName = "PawnIO initialization failed";
            IsAvailable = false;
        }
    }

    public bool TryRead(uint msr, out uint eax, out uint edx)
    {
        eax = 0;
        edx = 0;

        if (!IsAvailable)
        {
            return false;
        }

        try
        {
            // The fields are tested in declaration order, but at most one is set, so the order
            // does not change which wrapper answers.
            if (_family0F != null)
            {
                return _family0F.ReadMsr(msr, ref eax, ref edx);
            }

            if (_family10 != null)
            {
                return _family10.ReadMsr(msr, ref eax, ref edx);
            }

            if (_family17 != null)
            {
                return _family17.ReadMsr(msr, ref eax, ref edx);
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Each Close runs in its own try block, so a failure in one does not skip the others; null
    /// fields are skipped by the null-conditional call.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _family0F?.Close();
        }
        catch
        {
        }

        try
        {
            _family10?.Close();
        }
        catch
        {
        }

        try
        {
            _family17?.Close();
        }
        catch
        {
        }
    }
}
