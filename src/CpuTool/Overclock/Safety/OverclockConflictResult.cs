/*
 * Immutable record of which of three GPU settings changed, with derived views for the kind of
 * conflict and whether any conflict exists.
 */
namespace CpuTool.Overclock.Safety
{
    internal sealed record OverclockConflictResult
    {
        internal bool CoreClockChanged { get; init; }
        internal bool MemoryClockChanged { get; init; }
        internal bool VoltageChanged { get; init; }

        /// <summary>
        /// Counts the set flags first, and only checks which flag is set when exactly one is. For
        /// example, core and voltage both set gives a count of 2 and Multiple. Only memory set
        /// gives a count of 1, which fails the core check and returns MemoryClock.
        /// </summary>
        internal OverclockConflictType Type
        {
            get
            {
                var count = 0;

                if (CoreClockChanged)
                {
                    count++;
                }

                if (MemoryClockChanged)
                {
                    count++;
                }

                if (VoltageChanged)
                {
                    count++;
                }

                if (count == 0)
                {
                    return OverclockConflictType.None;
                }

                if (count > 1)
                {
                    return OverclockConflictType.Multiple;
                }

                if (CoreClockChanged)
                {
                    return OverclockConflictType.CoreClock;
                }

                if (MemoryClockChanged)
                {
                    return OverclockConflictType.MemoryClock;
                }

                // Reaching this point means the count is 1 and neither core nor memory is set, so
                // voltage must be the flag.
                return OverclockConflictType.Voltage;
            }
        }

        /// <summary>
        /// True exactly when Type is anything other than None.
        /// </summary>
        internal bool HasConflict => CoreClockChanged || MemoryClockChanged || VoltageChanged;
    }
}
