/*
 * Defines the saved record of one GPU benchmark run and runs the benchmark through a modal window,
 * turning that window's peak readings and scores into a stored record. Run blocks until the window
 * closes, returns null when the final score is not positive, and otherwise stamps the local time,
 * appends the record to the store and returns it. Optional temperature, clock and component-score
 * fields stay null when the window reports zero or less, so the saved JSON holds nulls rather than
 * zeros.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;

namespace CpuTool
{
    /// <summary>
    /// GPU benchmark karşılaştırma kaydı.
    /// </summary>
    public class GpuBenchmarkResult
    {
        public string GpuName { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string Mode { get; set; } = "";
        public double MaxTempC { get; set; }

        /// <summary>Core sıcaklığı; eski kayıtlarda null ise MaxTempC kullanılır.</summary>
        public double? MaxCoreTempC { get; set; }
        public double? MaxMemoryTempC { get; set; }
        public double? MaxHotSpotTempC { get; set; }
        public double? MaxCoreClockMHz { get; set; }
        public double? MaxMemoryClockMHz { get; set; }

        [JsonIgnore]
        public double DisplayMaxCoreTempC => MaxCoreTempC is > 0 ? MaxCoreTempC.Value : MaxTempC;
        public int Score { get; set; }
        public int? GraphicsScore { get; set; }
        public int? MemoryScore { get; set; }
        [JsonIgnore]
        public bool HasComponentScores => GraphicsScore.HasValue || MemoryScore.HasValue;
        public DateTime Date { get; set; }
    }

    /// <summary>
    /// GPU benchmarkını çalıştırır ve skoru FenroVio'e kaydeder.
    /// </summary>
    public static class GpuBenchmarkService
    {
        public static GpuBenchmarkResult? Run(
            Window owner,
            string gpuName,
            string resolution,
            string mode,
            Func<Dictionary<string, double>> getGpuSensors,
            Func<Dictionary<string, double>> getCpuSensors,
            IReadOnlyCollection<int>? selectedTests = null)
        {
            var win = new GpuBenchmarkWindow(resolution, mode, getGpuSensors, getCpuSensors, selectedTests)
            {
                Owner = owner
            };
            // ShowDialog blocks until the window closes, so the peak values and scores read below
            // are final.
            win.ShowDialog();

            // A score of zero or less means no usable result, and nothing is stored.
            if (win.FinalScore <= 0) return null;

            // Each optional field becomes null unless the window reported a positive value, so a
            // memory clock of 0 is saved as null; MaxTempC alone keeps the raw reading.
            var result = new GpuBenchmarkResult
            {
                Date       = DateTime.Now,
                GpuName    = gpuName,
                Resolution = resolution,
                Mode       = mode,
                MaxTempC   = win.MaxGpuTempC,
                MaxCoreTempC = win.MaxGpuTempC > 0 ? win.MaxGpuTempC : null,
                MaxMemoryTempC = win.MaxGpuMemoryTempC > 0 ? win.MaxGpuMemoryTempC : null,
                MaxHotSpotTempC = win.MaxGpuHotSpotC > 0 ? win.MaxGpuHotSpotC : null,
                MaxCoreClockMHz = win.MaxGpuCoreClockMHz > 0 ? win.MaxGpuCoreClockMHz : null,
                MaxMemoryClockMHz = win.MaxGpuMemoryClockMHz > 0 ? win.MaxGpuMemoryClockMHz : null,
                Score      = win.FinalScore,
                GraphicsScore = win.GraphicsScore > 0 ? win.GraphicsScore : null,
                MemoryScore = win.MemoryScore > 0 ? win.MemoryScore : null
            };

            // The caller still receives the record even if storing it fails, because the store
            // reports no error.
            GpuBenchmarkStore.Add(result);
            return result;
        }

        /// <summary>
        /// Clearing writes an empty list rather than deleting the file.
        /// </summary>
        public static List<GpuBenchmarkResult> LoadResults() => GpuBenchmarkStore.Load();
        public static void ClearResults() => GpuBenchmarkStore.Clear();
    }
}
