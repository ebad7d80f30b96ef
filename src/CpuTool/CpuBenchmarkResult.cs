using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CpuTool
{
    /// <summary>
    /// One persisted benchmark run; its properties are serialized by name to JSON.
    /// </summary>
    public class CpuBenchmarkResult
    {
        public DateTime Date { get; set; }
        public string CpuName { get; set; } = "";
        public double MaxClockMhz { get; set; }
        public double MaxTempC { get; set; }
        public int Score { get; set; }
    }

    public static class CpuBenchmarkStore
    {
        /// <summary>
        /// One JSON file under the user's local application data folder holds every saved result.
        /// </summary>
        private static readonly string FilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenroVio", "Benchmarks", "cpu_scores.json");

        /// <summary>
        /// Never throws: a missing, unreadable or malformed file, or a literal null, all give an
        /// empty list.
        /// </summary>
        public static List<CpuBenchmarkResult> Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return new List<CpuBenchmarkResult>();

                string json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<List<CpuBenchmarkResult>>(json)
                       ?? new List<CpuBenchmarkResult>();
            }
            catch
            {
                return new List<CpuBenchmarkResult>();
            }
        }

        /// <summary>
        /// Failures to create the folder or write the file are silently swallowed, so a run can
        /// complete without being saved.
        /// </summary>
        public static void Save(List<CpuBenchmarkResult> results)
        {
            try
            {
                string? directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                string json = JsonSerializer.Serialize(
                    results,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                File.WriteAllText(FilePath, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Read-modify-write of the whole file. If the load failed, saving here replaces the
        /// previous contents with just this result.
        /// </summary>
        public static void Add(CpuBenchmarkResult result)
        {
            var results = Load();
            results.Add(result);
            Save(results);
        }

        public static void Clear()
        {
            Save(new List<CpuBenchmarkResult>());
        }
    }
}
