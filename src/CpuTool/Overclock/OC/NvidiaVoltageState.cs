using System;
using System.IO;
using System.Text.Json;

namespace CpuTool.Overclock.OC
{
    /// <summary>
    /// The NVIDIA values this application last applied, kept as JSON under local application data
    /// so they can be reapplied on the next start and compared against what the driver reports.
    /// </summary>
    internal sealed class NvidiaVoltageState
    {
        public int CoreOffsetMHz { get; set; }
        public int MemoryOffsetMHz { get; set; }
        public int VoltageBoostPercent { get; set; }
        public int VfVoltageOffsetMillivolts { get; set; }
        public uint PowerLimitWatts { get; set; }
        public int FanSpeedPercent { get; set; }
        public bool ManualFanControlEnabled { get; set; }
        public bool SuppressExternalOverclockWarning { get; set; }
        public string GpuConfiguration { get; set; } = string.Empty;

        private static string FilePath
        {
            get
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenroVio");

                return Path.Combine(directory, "nvidia_voltage_state.json");
            }
        }

        /// <summary>
        /// A missing or unreadable file yields a fresh state with every value zero, so nothing is
        /// reapplied from it.
        /// </summary>
        internal static NvidiaVoltageState Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new NvidiaVoltageState();
                }

                var json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<NvidiaVoltageState>(json)
                       ?? new NvidiaVoltageState();
            }
            catch
            {
                return new NvidiaVoltageState();
            }
        }

        internal void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                File.WriteAllText(FilePath, json);
            }
            catch
            {
                // A failed write keeps the values in memory for this session only.
            }
        }
    }
}
