/*
 * Persists a small session marker as indented JSON in the local application data folder. It holds
 * an in-progress flag, the GPU vendor, a configuration string and the time of the last save. Load
 * and Save both swallow every exception, so a missing, corrupt or unwritable file never reaches
 * the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CpuTool.Overclock.Safety
{
    internal sealed class OverclockSessionState
    {
        public bool SessionInProgress { get; set; }
        public string GpuVendor { get; set; } = string.Empty;
        public string GpuConfiguration { get; set; } = string.Empty;
        public DateTime LastUpdatedUtc { get; set; }

        /// <summary>
        /// Recomputed on each access. Load and Save therefore always resolve the same path under
        /// LocalApplicationData.
        /// </summary>
        private static string FilePath
        {
            get
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenroVio");

                return Path.Combine(directory, "overclock_session_state.json");
            }
        }

        /// <summary>
        /// A missing file, a read failure, malformed JSON or a literal JSON null all produce a
        /// fresh default instance, so the result is never null.
        /// </summary>
        internal static OverclockSessionState Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new OverclockSessionState();
                }

                var json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<OverclockSessionState>(json)
                       ?? new OverclockSessionState();
            }
            catch
            {
                return new OverclockSessionState();
            }
        }

        internal void Save()
        {
            try
            {
                // The folder is created first because WriteAllText fails when the directory does
                // not exist. CreateDirectory does nothing if the folder is already there.
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The timestamp is set before serializing so that the written file carries the
                // time of this save.
                LastUpdatedUtc = DateTime.UtcNow;

                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                File.WriteAllText(FilePath, json);
            }
            catch
            {
                // Session marker failure must never stop the app from launching.
            }
        }
    }
}
