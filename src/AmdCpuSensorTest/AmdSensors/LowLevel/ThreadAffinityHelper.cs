using System.Runtime.InteropServices;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Runs an action on the current thread while it is pinned to one logical processor, for the
/// registers that answer for the processor that reads them. Pinning uses the Windows processor
/// groups; elsewhere, or when the index is out of range, nothing runs and the result is false.
/// </summary>
public static class ThreadAffinityHelper
{
    public static bool TryRunOnLogicalProcessor(int logicalProcessorIndex, Action action)
    {
        if (!OperatingSystem.IsWindows() ||
            logicalProcessorIndex < 0 ||
            !TryGetGroupAffinity(logicalProcessorIndex, out GroupAffinity target))
        {
            return false;
        }

        // Keeps the managed thread on this OS thread while the affinity is changed.
        Thread.BeginThreadAffinity();

        try
        {
            nint thread = GetCurrentThread();

            if (!SetThreadGroupAffinity(thread, ref target, out GroupAffinity previous))
            {
                return false;
            }

            try
            {
                action();
            }
            finally
            {
                SetThreadGroupAffinity(thread, ref previous, out _);
            }

            return true;
        }
        finally
        {
            Thread.EndThreadAffinity();
        }
    }

    /// <summary>
    /// Logical processors are numbered through the active groups in order, e.g. index 70 on a
    /// machine with two groups of 64 is processor 6 of group 1.
    /// </summary>
    private static bool TryGetGroupAffinity(int logicalProcessorIndex, out GroupAffinity affinity)
    {
        affinity = default;
        int remaining = logicalProcessorIndex;
        ushort groupCount = GetActiveProcessorGroupCount();

        for (ushort group = 0; group < groupCount; group++)
        {
            int count = (int)GetActiveProcessorCount(group);

            if (remaining < count)
            {
                affinity.Mask = (nuint)1 << remaining;
                affinity.Group = group;
                return true;
            }

            remaining -= count;
        }

        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GroupAffinity
    {
        public nuint Mask;
        public ushort Group;
        public ushort Reserved0;
        public ushort Reserved1;
        public ushort Reserved2;
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern ushort GetActiveProcessorGroupCount();

    [DllImport("kernel32.dll")]
    private static extern uint GetActiveProcessorCount(ushort groupNumber);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetThreadGroupAffinity(
        nint thread,
        ref GroupAffinity groupAffinity,
        out GroupAffinity previousGroupAffinity);
}
