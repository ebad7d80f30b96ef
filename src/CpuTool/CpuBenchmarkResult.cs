/*
 * Stores benchmark records as an indented JSON list in one file under the user's local application
 * data folder. Load and Save swallow every error: Load falls back to an empty list and Save does
 * nothing. Add reads the whole list through TryLoadForUpdate, appends the record and writes
 * everything back. It skips the write when the file exists but an I/O or access error stops the
 * read, so the stored history is not replaced by the single new record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CpuTool
{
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
        /// Load, Save and Clear use this path directly, and Add passes it to TryLoadForUpdate. The
        /// folder is created on demand by Save.
        /// </summary>
        private static readonly string FilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenroVio", "Benchmarks", "cpu_scores.json");

        public static List<CpuBenchmarkResult> Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return new List<CpuBenchmarkResult>();

                string json = File.ReadAllText(FilePath);
                // A file containing the JSON literal null deserializes to null, so the fallback
                // keeps the return value non-null.
                return JsonSerializer.Deserialize<List<CpuBenchmarkResult>>(json)
                       ?? new List<CpuBenchmarkResult>();
            }
            catch
            {
                return new List<CpuBenchmarkResult>();
            }
        }

        public static void Save(List<CpuBenchmarkResult> results)
        {
            try
            {
                string? directory = Path.GetDirectoryName(FilePath);
                // CreateDirectory also creates any missing parent folders and does nothing when
                // the folder already exists.
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                string json = JsonSerializer.Serialize(
                    results,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                // WriteAllText replaces the whole file, so the list passed in becomes the complete
                // stored history.
                File.WriteAllText(FilePath, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Read-modify-write of the whole file. If the file could not be read, this result is
        /// not saved and the previous contents are kept.
        /// </summary>
        public static void Add(CpuBenchmarkResult result)
        {
            if (!TryLoadForUpdate(FilePath, out List<CpuBenchmarkResult> results))
                return;
            results.Add(result);
            Save(results);
        }

        public static void Clear()
        {
            Save(new List<CpuBenchmarkResult>());
        }

        /// <summary>
        /// Reads a score file before a result is added. False only when the file exists but can't
        /// be read; a missing or malformed file gives an empty list.
        /// </summary>
        internal static bool TryLoadForUpdate<T>(string filePath, out List<T> results)
        {
            // The out value is set before anything can throw, so every catch path hands back an
            // empty list.
            results = new List<T>();
            try
            {
                if (File.Exists(filePath))
                    results = JsonSerializer.Deserialize<List<T>>(File.ReadAllText(filePath))
                              ?? new List<T>();
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
            catch
            {
                // A malformed file lands here with an empty list, so Add then overwrites its
                // contents with just the new record.
                return true;
            }
        }
    }
}
