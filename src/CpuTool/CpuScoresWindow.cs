/*
 * Shows saved CPU benchmark results in a data grid bound to the list given by the caller. Clicking
 * empty grid space clears the selection. The user can also delete all stored results after a
 * confirmation dialog, and the grid is then rebound to what the service loads again.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace CpuTool
{
    public partial class CpuScoresWindow : Window
    {
        public CpuScoresWindow(List<CpuBenchmarkResult> results)
        {
            InitializeComponent();

            ScoresGrid.ItemsSource = results;
        }

        private void ScoresGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.DataGrid dataGrid)
                return;

            var originalSource = e.OriginalSource as DependencyObject;

            // Walks up the visual tree from the clicked element. If any ancestor is a row or cell,
            // the click landed on data and selection is left as it is; clicks anywhere else in the
            // grid fall through and clear it.
            while (originalSource != null)
            {
                if (originalSource is System.Windows.Controls.DataGridRow ||
                    originalSource is System.Windows.Controls.DataGridCell)
                {
                    return;
                }

                originalSource = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);
            }

            // Resetting CurrentCell to an empty DataGridCellInfo as well means no cell stays
            // marked as current after the highlight is removed.
            dataGrid.UnselectAll();
            dataGrid.SelectedItem = null;
            dataGrid.CurrentCell = new System.Windows.Controls.DataGridCellInfo();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ClearCpuScores_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ThemedMessageDialog(
                "Clear CPU Benchmark Scores",
                "This will permanently delete all saved CPU benchmark scores.\n\nDo you want to continue?",
                "CLEAR",
                showCancelButton: true)
            {
                Owner = this
            };

            // ShowDialog blocks until the dialog closes, so Confirmed is read only after the user
            // has chosen.
            dialog.ShowDialog();

            if (!dialog.Confirmed)
                return;

            CpuBenchmarkService.ClearResults();

            // Nulling ItemsSource first makes the grid drop its old rows before it binds to the
            // freshly loaded list.
            ScoresGrid.ItemsSource = null;
            ScoresGrid.ItemsSource = CpuBenchmarkService.LoadResults();
        }
    }
}
