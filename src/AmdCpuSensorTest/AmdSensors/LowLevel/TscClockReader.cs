using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Measures the time-stamp counter's rate once and keeps it. .NET has no RDTSC, so on Windows x64
/// a ten-byte RDTSC routine is placed in executable memory and timed against Stopwatch; elsewhere
/// the rate is unavailable.
/// </summary>
public static class TscClockReader
{
    private const uint MEM_COMMIT = 0x1000;
    private const uint MEM_RESERVE = 0x2000;
    private const uint MEM_RELEASE = 0x8000;
    private const uint PAGE_EXECUTE_READWRITE = 0x40;

    // rdtsc; shl rdx, 32; or rax, rdx; ret
    private static readonly byte[] RdtscCode = { 0x0F, 0x31, 0x48, 0xC1, 0xE2, 0x20, 0x48, 0x09, 0xD0, 0xC3 };

    private static readonly Lazy<double?> Frequency = new(Measure);

    public static bool TryGetTscFrequencyMHz(out double tscFrequencyMHz)
    {
        double? measured = Frequency.Value;
        tscFrequencyMHz = measured ?? 0;
        return measured.HasValue;
    }

    private static unsafe double? Measure()
    {
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            return null;
        }

        nint memory = VirtualAlloc(0, (nuint)RdtscCode.Length, MEM_COMMIT | MEM_RESERVE, PAGE_EXECUTE_READWRITE);
        if (memory == 0)
        {
            return null;
        }

        try
        {
            Marshal.Copy(RdtscCode, 0, memory, RdtscCode.Length);
            var readTsc = (delegate* unmanaged<ulong>)memory;

            long startTicks = Stopwatch.GetTimestamp();
            ulong startTsc = readTsc();
            Thread.Sleep(100);
            ulong endTsc = readTsc();
            long endTicks = Stopwatch.GetTimestamp();

            // For example, 300,000,000 counts in 0.1 s is 3000 MHz.
            double seconds = (endTicks - startTicks) / (double)Stopwatch.Frequency;
            return seconds > 0 && endTsc > startTsc
                ? (endTsc - startTsc) / seconds / 1_000_000.0
                : null;
        }
        finally
        {
            VirtualFree(memory, 0, MEM_RELEASE);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern nint VirtualAlloc(nint address, nuint size, uint allocationType, uint protect);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool VirtualFree(nint address, nuint size, uint freeType);
}
