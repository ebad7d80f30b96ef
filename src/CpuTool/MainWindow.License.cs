using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows a scrolling text under a title in the themed, borderless dialog that the credits
        /// use. ShowDialog blocks until it is closed through the button or Escape.
        /// </summary>
        private void ShowLicenseWindow(string title, string text)
        {
            Grid grid = new()
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            TextBlock heading = new()
            {
                Text = title,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");

            // Only the text row scrolls; the title and button keep their natural height.
            ScrollViewer scroll = new()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scroll, 1);
            TextBlock content = new() { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 19 };
            content.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");
            scroll.Content = content;

            grid.Children.Add(heading);
            grid.Children.Add(scroll);
            ShowThemedDialog(title, 620, 640, grid);
        }

        /// <summary>
        /// The credits dialog's frame around the given content: a borderless, owner-centred
        /// window with the themed border and a CLOSE button added last (in a grid, in its last
        /// row). A NaN height sizes the window to its content. Escape closes it too; ShowDialog
        /// blocks until it is closed.
        /// </summary>
        private void ShowThemedDialog(string title, double width, double height, Panel content)
        {
            Window win = new()
            {
                Title = title,
                Width = width,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Owner = this
            };

            if (double.IsNaN(height))
                win.SizeToContent = SizeToContent.Height;
            else
                win.Height = height;

            Border border = new()
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(20)
            };
            border.SetResourceReference(Border.BackgroundProperty, "HdtPanelBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "HdtSoftBorderBrush");

            Button closeButton = new()
            {
                Content = "CLOSE",
                Width = 120,
                Height = 34,
                Margin = new Thickness(0, 14, 0, 0),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Style = (Style)FindResource("GrayButtonStyle")
            };
            closeButton.SetResourceReference(Control.ForegroundProperty, "HdtTextBrush");
            closeButton.SetResourceReference(Control.BackgroundProperty, "HdtButtonBrush");
            closeButton.Click += (_, _) => win.Close();

            if (content is Grid grid)
                Grid.SetRow(closeButton, grid.RowDefinitions.Count - 1);

            content.Children.Add(closeButton);
            border.Child = content;
            win.Content = border;

            win.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                    win.Close();
            };

            win.ShowDialog();
        }
    }
}
