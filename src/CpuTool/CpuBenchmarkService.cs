/*
 * Runs one benchmark session. It shows the benchmark dialog modally, and only if that dialog
 * closes with a true result and a positive score does it show the results dialog, save a record
 * and return it. A cancelled or scoreless run returns null and nothing is stored.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace CpuTool
{
    public static class CpuBenchmarkService
    {
        public static CpuBenchmarkResult? Run(
            Window owner,
            string cpuName,
            double maxClockMhz,
            Func<double> getCpuTemperature)
        {
            var benchmark = new CpuBenchmarkWindow(getCpuTemperature)
            {
                Owner = owner
            };

            bool? result = benchmark.ShowDialog();

            if (result != true || benchmark.FinalScore <= 0)
                return null;

            var resultWindow = new CpuBenchmarkResultWindow(benchmark)
            {
                Owner = owner
            };

            // The record is stored only after the results window closes, however it is closed.
            resultWindow.ShowDialog();

            var record = new CpuBenchmarkResult
            {
                Date = DateTime.Now,
                CpuName = cpuName,
                MaxClockMhz = maxClockMhz,
                MaxTempC = benchmark.MaxCpuTempC,
                Score = benchmark.FinalScore
            };

            // Add can silently skip saving, but the record is returned to the caller either way.
            CpuBenchmarkStore.Add(record);

            return record;
        }

        public static System.Collections.Generic.List<CpuBenchmarkResult> LoadResults()
        {
            return CpuBenchmarkStore.Load();
        }

        public static void ClearResults()
        {
            CpuBenchmarkStore.Clear();
        }
    }
}
