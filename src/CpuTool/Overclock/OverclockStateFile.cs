using System;
using System.IO;
using System.Text.Json;

namespace CpuTool.Overclock
{
    /// <summary>
    /// Reads and writes one overclock state file: JSON in the folder under local application data
    /// where OverclockSessionState keeps its marker.
    /// </summary>
    internal static class OverclockStateFile
    {
        private static string PathOf(string fileName) =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenroVio",
                fileName);

        /// <summary>
        /// A missing, unreadable or malformed file, or a literal null, yields a fresh state.
        /// </summary>
        internal static T Load<T>(string fileName) where T : new()
        {
            try
            {
                var path = PathOf(fileName);
                if (!File.Exists(path))
                {
                    return new T();
                }

                return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
            }
            catch
            {
                return new T();
            }
        }

        /// <summary>
        /// A failed write is swallowed: the values then last for this session only.
        /// </summary>
        internal static void Save<T>(T state, string fileName)
        {
            try
            {
                var path = PathOf(fileName);
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(state, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                File.WriteAllText(path, json);
            }
            catch
            {
            }
        }
    }
}
