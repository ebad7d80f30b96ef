/*
 * Lists saved GPU benchmark results by wrapping each one in a private row type that exposes its
 * fields plus formatted score text and visibility. Four optional columns are shown only when at
 * least one result has a positive value for them. The window width grows by each visible column's
 * width, capped to the work area. Clicks outside rows clear the selection. Clearing scores asks
 * for confirmation, deletes them through the service, and rebuilds both columns and rows from the
 * reloaded list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System;

namespace CpuTool
{
    public partial class GpuScoresWindow : Window
    {
        public GpuScoresWindow(List<GpuBenchmarkResult> results)
        {
            InitializeComponent();

            // Columns are configured before binding, so the grid builds its rows with their final
            // visibility.
            ConfigureDynamicColumns(results);

            ScoresGrid.ItemsSource = results
                .Select(r => new GpuScoreRow(r))
                .ToList();
        }

        private void ConfigureDynamicColumns(List<GpuBenchmarkResult> results)
        {
            // For a nullable value, null > 0 is false, so a column whose values are all null or
            // zero stays hidden.
            bool hasMemoryTemp = results.Any(r => r.MaxMemoryTempC > 0);
            bool hasHotSpotTemp = results.Any(r => r.MaxHotSpotTempC > 0);
            bool hasCoreClock = results.Any(r => r.MaxCoreClockMHz > 0);
            bool hasMemoryClock = results.Any(r => r.MaxMemoryClockMHz > 0);

            MemoryTempColumn.Visibility = hasMemoryTemp
                ? Visibility.Visible
                : Visibility.Collapsed;

            HotSpotColumn.Visibility = hasHotSpotTemp
                ? Visibility.Visible
                : Visibility.Collapsed;

            CoreClockColumn.Visibility = hasCoreClock
                ? Visibility.Visible
                : Visibility.Collapsed;

            MemoryClockColumn.Visibility = hasMemoryClock
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Starts at 800 and adds each visible column's width. For example, with memory temp
            // and core clock visible the width is 800 + 105 + 105 = 1010, before the cap below.
            double width = 800;

            if (hasMemoryTemp) width += 105;
            if (hasHotSpotTemp) width += 100;
            if (hasCoreClock) width += 105;
            if (hasMemoryClock) width += 115;

            // The cap is the work area minus 40 but never below 800. A 1280-wide work area caps
            // the width at 1240; on a work area narrower than 840 the window still gets 800.
            double maxAllowedWidth = Math.Max(800, SystemParameters.WorkArea.Width - 40);

            Width = Math.Min(width, maxAllowedWidth);
        }

        private void ScoresGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.DataGrid dataGrid)
                return;

            var originalSource = e.OriginalSource as DependencyObject;

            while (originalSource != null)
            {
                if (originalSource is System.Windows.Controls.DataGridRow ||
                    originalSource is System.Windows.Controls.DataGridCell)
                {
                    return;
                }

                originalSource = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);
            }

            dataGrid.UnselectAll();
            dataGrid.SelectedItem = null;
            dataGrid.CurrentCell = new System.Windows.Controls.DataGridCellInfo();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ClearGpuScores_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ThemedMessageDialog(
                "Clear GPU Benchmark Scores",
                "This will permanently delete all saved GPU benchmark scores.\n\nDo you want to continue?",
                "CLEAR",
                showCancelButton: true)
            {
                Owner = this
            };

            dialog.ShowDialog();

            if (!dialog.Confirmed)
                return;

            GpuBenchmarkService.ClearResults();

            ScoresGrid.ItemsSource = null;

            var updatedResults = GpuBenchmarkService.LoadResults();

            // The reloaded list can differ from the one the window opened with; for example, an
            // empty list hides all four optional columns and resets the width to 800.
            ConfigureDynamicColumns(updatedResults);

            ScoresGrid.ItemsSource = updatedResults
                .Select(r => new GpuScoreRow(r))
                .ToList();
        }
        /// <summary>
        /// A read-only adapter the grid binds to. Each property reads through to the wrapped result
        /// on every access.
        /// </summary>
        private sealed class GpuScoreRow
        {
            private readonly GpuBenchmarkResult result;

            public GpuScoreRow(GpuBenchmarkResult result)
            {
                this.result = result;
            }

            public DateTime Date => result.Date;
            public string GpuName => result.GpuName;
            public string Resolution => result.Resolution;
            public string Mode => result.Mode;
            public double DisplayMaxCoreTempC => result.DisplayMaxCoreTempC;
            public double? MaxMemoryTempC => result.MaxMemoryTempC;
            public double? MaxHotSpotTempC => result.MaxHotSpotTempC;
            public double? MaxCoreClockMHz => result.MaxCoreClockMHz;
            public double? MaxMemoryClockMHz => result.MaxMemoryClockMHz;
            public int Score => result.Score;

            /// <summary>
            /// Collapses the component score cells for results that have no component scores.
            /// </summary>
            public Visibility ComponentScoresVisibility =>
                result.HasComponentScores
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            /// <summary>
            /// N0 adds group separators and drops decimals; for example, 12345 shows as "GFX
            /// 12,345" under a culture that uses commas. With no score the text is empty.
            /// </summary>
            public string GraphicsScoreText =>
                result.GraphicsScore.HasValue
                    ? $"GFX {result.GraphicsScore.Value:N0}"
                    : "";

            public string MemoryScoreText =>
                result.MemoryScore.HasValue
                    ? $"MEM {result.MemoryScore.Value:N0}"
                    : "";
        }
    }
}
