/*
 * Gathers LibreHardwareMonitor sensor readings and picks single values out of them. CollectSensors
 * flattens a hardware tree into one list of sensors that currently report a value.
 * FindBestSensorValue and MaxSensorValue then filter that list by sensor type, score each sensor's
 * name with a caller-supplied function, and return the top-ranked reading. Small holder classes
 * carry GPU database entries, tray temperature sources and AMD CPU and GPU readings.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        private static readonly string[] _gpuBenchmarkTestNames = new[]
        {
            "1. Geometry Test",
            "2. Lighting Test", 
            "3. Particle Test",
            "4. ALU / Shader Test",
            "5. 3D Render Test",
            "6. Memory / VRAM Test"
        };


        private double GetPackageTemperature() => packageTemp;

        /// <summary>
        /// The index is used without a range check, so i must be a valid position in
        /// _gpuBenchmarkTestSelection.
        /// </summary>
        private bool IsGpuBenchmarkTestSelected(int i) => _gpuBenchmarkTestSelection[i];

        /// <summary>
        /// Property names are lower snake case so they can bind to JSON keys spelled the same way.
        /// </summary>
        private class GpuDbEntry
        {
            public string name { get; set; }
            public string vendor { get; set; }
            public string architecture { get; set; }
            public GpuMemory memory { get; set; }
            public Dictionary<string, int> compute_units { get; set; }
        }

        private class GpuMemory
        {
            public string type { get; set; }
            public int bus_width { get; set; }
        }

        /// <summary>
        /// Lowercasing comes first so every later Replace matches regardless of the input's casing.
        /// Example: "NVIDIA GeForce RTX 4070" becomes "nvidia geforce rtx 4070", loses "nvidia" and
        /// "geforce", then all spaces, giving "rtx4070". A null text throws.
        /// </summary>
        internal static string NormalizeGpuName(string text)
        {
            return text.ToLower()
                .Replace("nvidia", "")
                .Replace("geforce", "")
                .Replace("amd", "")
                .Replace("radeon", "")
                .Replace("intel", "")
                .Replace("(r)", "")
                .Replace("™", "")
                .Replace(" ", "")
                .Trim();
        }

        /// <summary>
        /// Walks the tree depth-first, with each level's own sensors before its sub-hardware.
        /// Sensors whose Value is null are skipped. The destination list is appended to, not
        /// cleared, so reusing a list without clearing it repeats sensors.
        /// </summary>
        internal static void CollectSensors(IHardware hardware, List<ISensor> destination)
        {
            destination.AddRange(hardware.Sensors.Where(sensor => sensor.Value.HasValue));
            foreach (var sub in hardware.SubHardware)
            {
                CollectSensors(sub, destination);
            }
        }

        /// <summary>
        /// A score of zero or less drops a sensor. The highest score wins and ties go to the larger
        /// value, so scores 5 at 60, 5 at 72 and 3 at 90 return 72. The result is null when nothing
        /// qualifies.
        /// </summary>
        internal static double? FindBestSensorValue(IEnumerable<ISensor> source, SensorType sensorType, Func<string, int> scoreSelector)
        {
            return source
                .Where(sensor => sensor.SensorType == sensorType && sensor.Value.HasValue)
                .Select(sensor => new { Value = (double)sensor.Value!.Value, Score = scoreSelector(SensorName(sensor)) })
                .Where(candidate => candidate.Score > 0)
                .OrderByDescending(candidate => candidate.Score)
                .ThenByDescending(candidate => candidate.Value)
                .Select(candidate => (double?)candidate.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Ranks like FindBestSensorValue, but the validator first removes rejected values; a null
        /// validator keeps all values. Score still ranks before value, so a lower reading with a
        /// higher score wins.
        /// </summary>
        internal static double? MaxSensorValue(IEnumerable<ISensor> source, SensorType sensorType, Func<string, int> scoreSelector, Func<double, bool>? valueValidator = null)
        {
            return source
                .Where(sensor => sensor.SensorType == sensorType && sensor.Value.HasValue)
                .Select(sensor => new { Value = (double)sensor.Value!.Value, Score = scoreSelector(SensorName(sensor)) })
                .Where(candidate => candidate.Score > 0)
                .Where(candidate => valueValidator == null || valueValidator(candidate.Value))
                .OrderByDescending(candidate => candidate.Score)
                .ThenByDescending(candidate => candidate.Value)
                .Select(candidate => (double?)candidate.Value)
                .FirstOrDefault();
        }

        private sealed class TrayTemperatureSource
        {
            public string Key { get; init; } = "";
            public string Label { get; init; } = "";
            public string TrayLabel { get; set; } = "";
            /// <summary>
            /// The default returns null, so a source built without ReadValue yields no reading.
            /// </summary>
            public Func<double?> ReadValue { get; init; } = () => null;
        }

        /// <summary>
        /// Each reading is nullable and can be set only at construction.
        /// </summary>
        private sealed class AmdCpuDetectionResult
        {
            public double? PackageTemperature { get; init; }
            public double? CoreMaxTemperature { get; init; }
            public double? PackagePower { get; init; }
            public double? TotalLoad { get; init; }
            public double? CoreVoltage { get; init; }
            public double? HighestCoreClock { get; init; }
            public double? BusClock { get; init; }
            public double? CacheClock { get; init; }
            public double? CpuCurrent { get; init; }
        }

        private sealed partial class AmdGpuDetectionResult
        {
            public double? CoreTemperature { get; init; }
            public double? MemoryTemperature { get; init; }
            public double? HotSpotTemperature { get; init; }
            public double? TotalLoad { get; init; }
            public double? BoardPower { get; init; }
            public double? CoreClock { get; init; }
        }
    }
}
