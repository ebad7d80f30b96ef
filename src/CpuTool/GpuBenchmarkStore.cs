/*
 * Keeps the GPU benchmark history as one indented JSON list in a file under the user's local
 * application data folder. Load and Save swallow every exception, so a missing, unreadable or
 * malformed file loads as an empty list and a failed write goes unreported. Add appends one record
 * and rewrites the whole file; Clear writes an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CpuTool
{
    public static class GpuBenchmarkStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenroVio", "Benchmarks", "gpu_scores.json");

        public static List<GpuBenchmarkResult> Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return new List<GpuBenchmarkResult>();
                var json = File.ReadAllText(FilePath);
                // A file holding JSON null deserializes to null and is treated as an empty
                // history.
                return JsonSerializer.Deserialize<List<GpuBenchmarkResult>>(json) ?? new();
            }
            catch { return new List<GpuBenchmarkResult>(); }
        }

        public static void Save(List<GpuBenchmarkResult> results)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                // CreateDirectory does nothing when the folder already exists, so the first save
                // also creates the folder chain.
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true });
                // The whole file is replaced with the given list; nothing on disk is merged in.
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }

        public static void Add(GpuBenchmarkResult result)
        {
            // Rewrites the whole file on each add; if the file could not be read, this result is
            // not saved and the earlier results are kept.
            if (!CpuBenchmarkStore.TryLoadForUpdate(FilePath, out List<GpuBenchmarkResult> list))
                return;
            list.Add(result);
            Save(list);
        }

        /// <summary>
        /// Leaves an empty JSON array in the file rather than deleting it.
        /// </summary>
        public static void Clear() => Save(new List<GpuBenchmarkResult>());
    }
}
