/*
 * Compares the GPU's current core offset, memory offset and voltage boost with the values last
 * stored on the NvidiaGpuControl, and reports which of them differ. Each comparison runs only when
 * its Try call succeeds. A setting that cannot be read is therefore never reported as changed.
 */
using CpuTool.Overclock.OC;

namespace CpuTool.Overclock.Safety
{
    internal sealed class OverclockConflictDetector
    {
        internal OverclockConflictResult CheckNvidia(NvidiaGpuControl gpu)
        {
            var coreChanged = false;
            var memoryChanged = false;
            var voltageChanged = false;

            // Only the current value is needed here, so the three range outputs are discarded.
            if (gpu.TryGetCoreOffsetRange(out var currentCoreOffset, out _, out _, out _))
            {
                coreChanged = currentCoreOffset != gpu.LastFenrovioCoreOffsetMHz;
            }

            if (gpu.TryGetMemoryOffsetRange(out var currentMemoryOffset, out _, out _, out _))
            {
                memoryChanged = currentMemoryOffset != gpu.LastFenrovioMemoryOffsetMHz;
            }

            if (gpu.TryGetVoltageBoostPercent(out var currentVoltageBoost, out _))
            {
                voltageChanged = currentVoltageBoost != gpu.LastFenrovioVoltageBoostPercent;
            }

            return new OverclockConflictResult
            {
                CoreClockChanged = coreChanged,
                MemoryClockChanged = memoryChanged,
                VoltageChanged = voltageChanged
            };
        }
    }
}
