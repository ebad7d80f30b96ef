using System.Text;
using System.Runtime.Intrinsics.X86;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Low-level x86 CPUID reader.
///
/// CPUID is an instruction, not an IO-port register.
/// This class wraps X86Base.CpuId() so the rest of the project does not need to
/// call CPUID directly.
/// </summary>
public static class CpuIdReader
{
    /// <summary>
    /// Indicates whether CPUID is supported by this .NET runtime/platform.
    /// </summary>
    public static bool IsSupported => X86Base.IsSupported;

    /// <summary>
    /// Executes CPUID with the specified function and sub-function.
    /// </summary>
    public static CpuIdResult Read(int functionId, int subFunctionId = 0)
    {
        // Without this check, X86Base.CpuId would throw its own PlatformNotSupportedException on
        // non-x86 hardware; here the failure happens up front with a clearer message.
        if (!X86Base.IsSupported)
        {
            throw new PlatformNotSupportedException("CPUID is not supported on this platform.");
        }

        var result = X86Base.CpuId(functionId, subFunctionId);

        return new CpuIdResult(
            result.Eax,
            result.Ebx,
            result.Ecx,
            result.Edx);
    }

    /// <summary>
    /// Reads the maximum standard CPUID function supported by the CPU.
    /// </summary>
    public static uint GetMaxBasicFunction()
    {
        var result = Read(0x00000000);
        // CPUID returns registers as signed ints, so leaf values at or above 0x80000000 would read
        // as negative without the unchecked reinterpretation to uint.
        return unchecked((uint)result.Eax);
    }

    /// <summary>
    /// Reads the maximum extended CPUID function supported by the CPU.
    /// </summary>
    public static uint GetMaxExtendedFunction()
    {
        // 0x80000000 does not fit in int, so it is passed as its bit pattern; CPUID sees the same
        // unsigned leaf number.
        var result = Read(unchecked((int)0x80000000));
        return unchecked((uint)result.Eax);
    }

    /// <summary>
    /// Reads the CPU vendor string, for example "AuthenticAMD" or "GenuineIntel".
    /// </summary>
    public static string GetVendorString()
    {
        var result = Read(0x00000000);

        // The vendor string is stored in the order EBX, EDX, ECX, not EBX, ECX, EDX; reordering
        // these writes scrambles the text.
        Span<byte> buffer = stackalloc byte[12];
        WriteInt32(buffer, 0, result.Ebx);
        WriteInt32(buffer, 4, result.Edx);
        WriteInt32(buffer, 8, result.Ecx);

        return Encoding.ASCII.GetString(buffer).TrimEnd('\0', ' ');
    }

    /// <summary>
    /// Reads the CPU brand string from extended CPUID functions.
    /// </summary>
    public static string GetProcessorBrandString()
    {
        // Leaves 0x80000002 through 0x80000004 hold the brand string; on CPUs that stop below
        // 0x80000004 those leaves are not valid, so an empty string is returned instead.
        if (GetMaxExtendedFunction() < 0x80000004)
        {
            return string.Empty;
        }

        Span<byte> bytes = stackalloc byte[48];
        int offset = 0;

        // Three leaves of 16 bytes each fill the 48-byte buffer; offset advances 0, 16, 32.
        for (uint function = 0x80000002; function <= 0x80000004; function++)
        {
            var result = Read(unchecked((int)function));

            WriteInt32(bytes, offset + 0, result.Eax);
            WriteInt32(bytes, offset + 4, result.Ebx);
            WriteInt32(bytes, offset + 8, result.Ecx);
            WriteInt32(bytes, offset + 12, result.Edx);
            offset += 16;
        }

        // Both ends are trimmed because the brand text can be padded with spaces at the front and
        // NULs at the back.
        return Encoding.ASCII.GetString(bytes).Trim('\0', ' ');
    }

    /// <summary>
    /// Stores the value little-endian, which is the character order CPUID uses inside each
    /// register; 0x68747541 becomes the bytes 41 75 74 68.
    /// </summary>
    private static void WriteInt32(Span<byte> buffer, int offset, int value)
    {
        buffer[offset + 0] = unchecked((byte)(value & 0xFF));
        buffer[offset + 1] = unchecked((byte)((value >> 8) & 0xFF));
        buffer[offset + 2] = unchecked((byte)((value >> 16) & 0xFF));
        buffer[offset + 3] = unchecked((byte)((value >> 24) & 0xFF));
    }

    public readonly struct CpuIdResult
    {
        public int Eax { get; }
        public int Ebx { get; }
        public int Ecx { get; }
        public int Edx { get; }

        public CpuIdResult(int eax, int ebx, int ecx, int edx)
        {
            Eax = eax;
            Ebx = ebx;
            Ecx = ecx;
            Edx = edx;
        }
    }
}
