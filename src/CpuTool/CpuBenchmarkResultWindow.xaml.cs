/*
 * Shows the outcome of a finished CpuBenchmarkWindow by copying its public results into the
 * window's text blocks. Scores get thousands separators, and throughput figures are scaled to K, M
 * or G units by FormatRate. Pressing Escape closes the window.
 */
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Controls;

namespace CpuTool
{
    public partial class CpuBenchmarkResultWindow : Window
    {
        public CpuBenchmarkResultWindow(CpuBenchmarkWindow benchmark)
        {
            InitializeComponent();

            FinalScoreText.Text = $"{benchmark.FinalScore:N0}";
            SingleScoreText.Text = $"{benchmark.SingleCoreScorePoints:N0}";
            MultiScoreText.Text = $"{benchmark.MultiCoreScorePoints:N0}";
            VectorScoreText.Text = $"{benchmark.VectorScorePoints:N0}";
            MemoryScoreText.Text = $"{benchmark.MemoryScorePoints:N0}";

            // A temperature of zero or below is treated as having no reading, and the line is left
            // blank.
            TemperatureText.Text = benchmark.MaxCpuTempC > 0
                ? $"Max CPU temperature: {benchmark.MaxCpuTempC:0} °C"
                : "";

            SingleShaText.Text = $"{benchmark.SingleShaMBps:N2} MB/s";
            SingleScientificText.Text = FormatRate(
                benchmark.SingleScientificOpsPerSecond,
                "FP ops/s");
            SingleSortingText.Text = FormatRate(
                benchmark.SingleSortingItemsPerSecond,
                "items/s");

            MultiShaText.Text = $"{benchmark.MultiShaMBps:N2} MB/s";
            MultiScientificText.Text = FormatRate(
                benchmark.MultiScientificOpsPerSecond,
                "FP ops/s");
            MultiSortingText.Text = FormatRate(
                benchmark.MultiSortingItemsPerSecond,
                "items/s");

            VectorFpText.Text = FormatRate(
                benchmark.VectorFpElementsPerSecond,
                "elements/s");
            VectorIntText.Text = FormatRate(
                benchmark.VectorIntElementsPerSecond,
                "elements/s");

            CacheText.Text = FormatRate(
                benchmark.CacheAccessesPerSecond,
                "accesses/s");

            MemoryBandwidthText.Text = $"{benchmark.MemoryBandwidthMBps:N2} MB/s";
        }

        /// <summary>
        /// Decimal thresholds pick the largest fitting prefix. For example, 2,500,000 gives "2.50 M
        /// items/s" and 999 gives "999 items/s". Negative values fall through to the plain N0 form.
        /// Both N0 and N2 use the current culture's separators.
        /// </summary>
        private static string FormatRate(double value, string unit)
        {
            if (value >= 1_000_000_000)
                return $"{value / 1_000_000_000:N2} G {unit}";

            if (value >= 1_000_000)
                return $"{value / 1_000_000:N2} M {unit}";

            if (value >= 1_000)
                return $"{value / 1_000:N2} K {unit}";

            return $"{value:N0} {unit}";
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Any other key is ignored.
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
