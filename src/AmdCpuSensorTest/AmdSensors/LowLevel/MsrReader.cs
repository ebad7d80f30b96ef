/*
 * Wraps an IMsrAccess backend and offers MSR reads either as the two raw 32-bit halves or combined
 * into one 64-bit value. Both overloads check the backend's availability first and report any
 * failure as a false return with zeroed outputs.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// High-level MSR reader.
///
/// This class delegates actual MSR access to an IMsrAccess implementation.
/// </summary>
public sealed class MsrReader
{
    private readonly IMsrAccess _access;

    public MsrReader(IMsrAccess access)
    {
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    public bool IsAvailable => _access.IsAvailable;
    public string BackendName => _access.BackendName;

    public bool TryRead(uint msr, out ulong value)
    {
        value = 0;

        if (!_access.IsAvailable)
        {
            return false;
        }

        if (!_access.TryRead(msr, out uint eax, out uint edx))
        {
            return false;
        }

        // The high half is shifted up 32 bits and ORed with the low half, so edx 0x00000001 and
        // eax 0x00000002 give 0x0000000100000002.
        value = ((ulong)edx << 32) | eax;
        return true;
    }

    public bool TryRead(uint msr, out uint eax, out uint edx)
    {
        eax = 0;
        edx = 0;

        if (!_access.IsAvailable)
        {
            return false;
        }

        return _access.TryRead(msr, out eax, out edx);
    }
}
