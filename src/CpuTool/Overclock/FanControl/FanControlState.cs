using System;
using System.IO;
using System.Text.Json;

namespace CpuTool.Overclock.FanControl
{
    /// <summary>
    /// The GPU fan mode, manual speed and curve speeds the main window last used, kept as JSON under
    /// local application data. Mode holds "Auto", "Manual" or "Curve".
    /// </summary>
    internal sealed class FanControlState
    {
        public string Mode { get; set; } = "Auto";
        public int ManualSpeedPercent { get; set; } = 100;
        public int[] CurveSpeeds { get; set; } = { 20, 30, 40, 55, 70, 85, 100 };

        private static string FilePath
        {
            get
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenroVio");

                return Path.Combine(directory, "fan_control_state.json");
            }
        }

        /// <summary>
        /// A missing or unreadable file yields the defaults, so the fans start in Auto.
        /// </summary>
        internal static FanControlState Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new FanControlState();
                }

                var json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<FanControlState>(json)
                       ?? new FanControlState();
            }
            catch
            {
                return new FanControlState();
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
                // A failed write keeps the fan settings for this session only.
            }
        }
    }
}
