using System;
using System.Collections.Generic;

namespace CpuTool.Hardware.IntelLegacy
{
    /// <summary>
    /// One polling cycle of Intel processor readings. A value that could not be read is null.
    /// </summary>
    public sealed class IntelLegacySensorSnapshot
    {
        public double? PackageTemperatureC { get; init; }

        /// <summary>One entry per physical core, in the order the cores were first met.</summary>
        public IReadOnlyList<double?> PhysicalCoreTemperaturesC { get; init; } = Array.Empty<double?>();

        public double? CoreMaxTemperatureC { get; init; }

        public double? MaxCoreClockMHz { get; init; }

        public double? PackagePowerW { get; init; }
    }
}
