/*
 * Draws the dashboard's radial gauges and scrolling line graphs onto WPF canvases, picks the text
 * and brush for board fan modes, shows a custom yes/no dialog and error boxes, and handles the
 * title bar, tray and reset commands. Each drawing method clears its canvas and rebuilds every
 * shape from the canvas's ActualWidth and ActualHeight, so it does nothing until layout has sized
 * the canvas and must be called again whenever the data changes. Settings live in per-user
 * registry keys: the Run key for launch at logon, one key for the two tray options and a separate
 * key for the theme index. LoadStartupState and LoadThemeState read back what the click handlers
 * and SaveThemeState write.
 */
using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using LibreHardwareMonitor.Hardware;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Direct3D;
using static Vortice.D3DCompiler.Compiler;
using System.Numerics;

namespace CpuTool
{
    public partial class MainWindow
    {
        /// <summary>
        /// Turns a memory string into gigabytes, returning 0 for blank or unparsable input rather
        /// than throwing. "16 GB" gives 16, and "7,8GB" becomes "7.8" and gives 7.8.
        /// </summary>
        private double ParseMemoryGb(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            // The unit is removed case-insensitively, and a comma is rewritten as a dot so that
            // the invariant-culture parse below accepts decimal commas.
            string cleaned = text.Replace("GB", "", StringComparison.OrdinalIgnoreCase)
                                 .Replace(",", ".")
                                 .Trim();

            // The invariant culture keeps the result independent of the user's locale, and
            // NumberStyles.Float also allows surrounding spaces, a sign and an exponent.
            if (double.TryParse(cleaned,
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double value))
            {
                return value;
            }

            return 0;
        }

        /// <summary>
        /// Returns "AUTO" or "MANUAL" for the first board fan channel whose control name
        /// BoardFanKind maps to the given kind, or null when no channel matches, so callers can
        /// hide the mode label.
        /// </summary>
        private string GetBoardFanDashboardMode(string kind)
        {
            var channel = _boardFanChannels.FirstOrDefault(ch =>
                BoardFanKind(ch.Control.Name) == kind);

            if (channel == null)
                return null;

            // IsChecked is nullable; an indeterminate checkbox counts as not automatic and so
            // reports MANUAL.
            bool isAuto = channel.Auto.IsChecked ?? false;

            if (!isAuto)
                return "MANUAL";

            return "AUTO";
        }

        /// <summary>
        /// Chooses the colour for a fan mode label: null for a blank mode, the fan graph brush for
        /// MANUAL, and for any other mode the value brush of the active skin, tested in this order
        /// so the first matching skin wins.
        /// </summary>
        private Brush GetFanDashboardModeBrush(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return null;

            if (mode == "MANUAL")
                return _fanGraphBrush;

            if (IsBlackNoirSkin)
                return HdtMutedTextBrush;

            if (IsRainbowABCDSkin)
                return RainbowValueBrush;

            if (IsYellowChameleonSkin)
                return YellowChameleonValueBrush;

            // Fallback green for skins without their own value brush; a new brush is created on
            // every call.
            return new SolidColorBrush(
                Color.FromRgb(110, 190, 110));
        }

        /// <summary>
        /// Draws a 270-degree gauge: a faint full track, seven tick marks, a gradient arc filled in
        /// proportion to percent, and centred main, sub and optional status labels. Angles are in
        /// degrees measured clockwise from the positive x axis, because y grows downward on screen,
        /// so 135 is lower left, 270 is straight up and 405 is lower right, which leaves a
        /// 90-degree gap at the bottom.
        /// </summary>
        private void DrawRadialGauge(Canvas canvas, double percent, string mainText,
            string subText, Brush accentBrush, string statusText = null,
            Brush statusBrush = null)
        {
            // Clearing first means repeated calls replace the gauge instead of stacking shapes on
            // top of the old ones.
            canvas.Children.Clear();

            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;

            // Before the first layout pass a canvas reports zero size, and there is nothing to
            // draw yet.
            if (width <= 0 || height <= 0)
                return;

            // Out-of-range input is pinned, so -5 draws an empty gauge and 130 draws a full one.
            percent = Math.Clamp(percent, 0, 100);

            double strokeThickness = 7;
            // Margins of 7 px on each side and 8 px top and bottom leave room for the stroke. For
            // a 140 x 120 canvas this is Math.Min(63, 52) = 52.
            double radius = Math.Min((width - 14) / 2, (height - 16) / 2);
            double centerX = width / 2;
            // The centre sits 5 px below the middle of the canvas. The arc reaches the full radius
            // at the top but only about 0.71 of it at its lower ends, so this moves the ring down
            // into the otherwise empty lower space.
            double centerY = height / 2 + 5;

            // Converts a gauge angle in degrees into a point on the ring of the current radius.
            Point GetPoint(double angle)
            {
                double r = angle * Math.PI / 180;

                return new Point(
                    centerX + radius * Math.Cos(r),
                    centerY + radius * Math.Sin(r));
            }

            // Builds an open arc stroked clockwise from one angle to another with round caps, for
            // both the background track and the value fill.
            Path CreateArc(
                double fromAngle,
                double toAngle,
                Brush brush,
                double opacity)
            {
                Point start = GetPoint(fromAngle);
                Point end = GetPoint(toAngle);

                double sweep = toAngle - fromAngle;
                // Two endpoints and a radius fit both the short and the long arc, so IsLargeArc
                // has to say which one is meant. The fill passes 180 degrees once percent exceeds
                // 66.7, for example at 80 percent the sweep is 216.
                bool largeArc = sweep > 180;

                PathFigure figure = new PathFigure
                {
                    StartPoint = start,
                    IsClosed = false
                };

                figure.Segments.Add(new ArcSegment
                {
                    Point = end,
                    Size = new Size(radius, radius),
                    SweepDirection = SweepDirection.Clockwise,
                    IsLargeArc = largeArc
                });

                PathGeometry geometry = new PathGeometry();
                geometry.Figures.Add(figure);

                return new Path
                {
                    Data = geometry,
                    Stroke = brush,
                    StrokeThickness = strokeThickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Opacity = opacity
                };
            }

            // The track always spans the full 270 degrees, from 135 to 405, at reduced opacity,
            // and the value arc is drawn over it.
            Path track = CreateArc(
                135,
                135 + 270,
                HdtBrush("HdtGraphGridBrush", Brushes.DimGray),
                0.55);

            canvas.Children.Add(track);

            // Seven ticks at 45-degree steps from 135 to 405 mark 0, 16.7, 33.3, 50, 66.7, 83.3
            // and 100 percent. Each runs from 2 px outside the ring to 5 px inside it.
            for (int i = 0; i <= 6; i++)
            {
                double a = (135 + 45 * i) * Math.PI / 180;

                double outer = radius + 2;
                double inner = radius - 5;
                Point o = new Point(
                    centerX + outer * Math.Cos(a),
                    centerY + outer * Math.Sin(a));

                Point n = new Point(
                    centerX + inner * Math.Cos(a),
                    centerY + inner * Math.Sin(a));

                Line tick = new Line
                {
                    X1 = o.X,
                    Y1 = o.Y,
                    X2 = n.X,
                    Y2 = n.Y,
                    Stroke = HdtMutedTextBrush,
                    StrokeThickness = 1,
                    Opacity = 0.35
                };

                canvas.Children.Add(tick);
            }

            // At exactly 0 percent no fill arc is drawn, because a zero sweep would put the start
            // and end points on top of each other.
            if (percent > 0)
            {
                // The value maps linearly onto 270 degrees, so 50 percent sweeps 135 degrees and
                // ends straight up at 270.
                double sweep = 270 * percent / 100.0;

                Brush strokeBrush = accentBrush;
                // A solid accent is turned into a vertical gradient that lightens toward the
                // middle. Any other brush is used as it is.
                if (accentBrush is SolidColorBrush scb)
                {
                    Color c = scb.Color;
                    // Each channel moves 40 percent of the way toward white, so a red channel of
                    // 200 becomes 200 + 55 * 0.4 = 222 and a channel of 0 becomes 102.
                    Color lighter = Color.FromRgb(
                        (byte)(c.R + (255 - c.R) * 0.4),
                        (byte)(c.G + (255 - c.G) * 0.4),
                        (byte)(c.B + (255 - c.B) * 0.4));

                    var stops = new GradientStopCollection();
                    stops.Add(new GradientStop(c, 0));
                    stops.Add(new GradientStop(lighter, 0.5));
                    stops.Add(new GradientStop(c, 1));

                    strokeBrush = new LinearGradientBrush(stops,
                        new Point(0.5, 0), new Point(0.5, 1));
                }

                Path fill = CreateArc(135, 135 + sweep, strokeBrush, 1.0);
                fill.Effect = HdtRedGlowEffect;
                canvas.Children.Add(fill);
            }

            TextBlock mainLabel = new TextBlock
            {
                Text = mainText,
                Foreground = HdtValueBrush,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 19,
                FontWeight = FontWeights.Bold
            };

            // Measuring with unlimited space fills DesiredSize before the label is in the visual
            // tree, so its width can be used to centre it horizontally on centerX.
            mainLabel.Measure(new Size(
                double.PositiveInfinity,
                double.PositiveInfinity));

            Canvas.SetLeft(mainLabel,
                centerX - mainLabel.DesiredSize.Width / 2);

            // The main value sits just above the centre, the sub text 4 px below it and the status
            // text 23 px below it, so the three labels stack without overlapping at these font
            // sizes.
            Canvas.SetTop(mainLabel, centerY - 19);
            canvas.Children.Add(mainLabel);

            TextBlock subLabel = new TextBlock
            {
                Text = subText,
                Foreground = HdtMutedTextBrush,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };

            subLabel.Measure(new Size(
                double.PositiveInfinity,
                double.PositiveInfinity));

            // The status line is added only when there is text, and it falls back to the muted
            // brush when no status brush is passed.
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                TextBlock statusLabel = new TextBlock
                {
                    Text = statusText,
                    Foreground = statusBrush ?? HdtMutedTextBrush,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center
                };

                statusLabel.Measure(new Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity));

                Canvas.SetLeft(statusLabel,
                    centerX - statusLabel.DesiredSize.Width / 2);

                Canvas.SetTop(statusLabel, centerY + 23);
                canvas.Children.Add(statusLabel);
            }

            Canvas.SetLeft(subLabel,
                centerX - subLabel.DesiredSize.Width / 2);

            Canvas.SetTop(subLabel, centerY + 4);

            canvas.Children.Add(subLabel);
        }

        /// <summary>
        /// Draws a percent history as a filled line over a fixed grid: five horizontal lines
        /// labelled 0 to 100 and seven vertical lines labelled in seconds. Values are spread evenly
        /// across the full width whatever their count.
        /// </summary>
        private void DrawGraph(
            Canvas canvas,
            List<double> values,
            Brush lineColor)
        {
            canvas.Children.Clear();

            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;

            if (width <= 0 || height <= 0)
                return;

            // horizontal grid
            for (int i = 0; i <= 4; i++)
            {
                // Line i sits i quarters up from the bottom, so i = 0 is the baseline labelled 0
                // and i = 4 is the top edge labelled 100.
                double y = height - (i / 4.0 * height);

                Line grid = new Line
                {
                    X1 = 0,
                    Y1 = y,
                    X2 = width,
                    Y2 = y,
                    Stroke = HdtBrush("HdtGraphGridBrush", new SolidColorBrush(
                        Color.FromRgb(37, 37, 37))),
                    StrokeThickness = 1,
                    Opacity = 0.85
                };

                canvas.Children.Add(grid);

                TextBlock label = new TextBlock
                {
                    Text = $"{i * 25}",
                    Foreground = HdtMutedTextBrush,
                    FontSize = 10
                };

                Canvas.SetLeft(label, 4);
                Canvas.SetTop(label, y - 10);
                canvas.Children.Add(label);
            }

            // vertical grid
            for (int i = 0; i <= 6; i++)
            {
                // The seven lines split the width into six equal steps; the label under each reads
                // 60 - 10 * i, so the left edge stands for 60 seconds ago and the right edge for
                // now.
                double x = (i / 6.0) * width;

                Line grid = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = height,
                    Stroke = HdtBrush("HdtGraphGridBrush", new SolidColorBrush(
                        Color.FromRgb(37, 37, 37))),
                    StrokeThickness = 1,
                    Opacity = 0.75
                };

                canvas.Children.Add(grid);

                int seconds = 60 - (i * 10);

                // Both edge labels are skipped, so only 50s to 10s are printed.
                if (seconds != 60 && seconds != 0)
                {
                    TextBlock timeLabel = new TextBlock
                    {
                        Text = $"{seconds}s",
                        Foreground = HdtMutedTextBrush,
                        FontSize = 9
                    };

                    Canvas.SetLeft(timeLabel, x + 2);
                    Canvas.SetTop(timeLabel, height - 16);

                    canvas.Children.Add(timeLabel);
                }
            }

            // The grid is still drawn for empty or single-value histories, but a line needs two
            // points, and a single value would also make the x step below divide by zero.
            if (values.Count < 2)
                return;

            // The translucent area is added before the line so that the line is drawn on top of
            // it.
            Polygon fill = new Polygon
            {
                Fill = lineColor,
                Opacity = 0.18
            };

            Polyline line = new Polyline
            {
                Stroke = lineColor,
                StrokeThickness = 2.2,
                Effect = HdtRedGlowEffect
            };

            // The area starts and ends on the bottom corners, so the polygon closes along the
            // baseline beneath the curve.
            fill.Points.Add(new Point(0, height));

            for (int i = 0; i < values.Count; i++)
            {
                // The first value lands at x = 0 and the last at x = width. With 61 values each
                // step is width / 60.
                double x = (i / (double)(values.Count - 1)) * width;

                // values are 0..100 percent graph percentages
                double percent = Math.Clamp(values[i], 0, 100);

                // Y is flipped because screen y grows downward. On a 100 px tall canvas, 75
                // percent lands at y = 25.
                double y = height - (percent / 100.0 * height);

                line.Points.Add(new Point(x, y));
                fill.Points.Add(new Point(x, y));
            }

            fill.Points.Add(new Point(width, height));

            canvas.Children.Add(fill);
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Same layout as DrawGraph, but the y labels carry a percent sign, the line and area
        /// always use the fan graph brush, and the right-hand 0s label is kept.
        /// </summary>
        private void DrawFanGraph(Canvas canvas, List<double> values)
        {
            canvas.Children.Clear();

            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;

            if (width <= 0 || height <= 0)
                return;

            for (int i = 0; i <= 4; i++)
            {
                double y = height - (i / 4.0 * height);

                Line grid = new Line
                {
                    X1 = 0,
                    Y1 = y,
                    X2 = width,
                    Y2 = y,
                    Stroke = HdtBrush("HdtGraphGridBrush", new SolidColorBrush(
                        Color.FromRgb(37, 37, 37))),
                    StrokeThickness = 1,
                    Opacity = 0.85
                };

                canvas.Children.Add(grid);

                TextBlock label = new TextBlock
                {
                    Text = $"{i * 25}%",
                    Foreground = HdtMutedTextBrush,
                    FontSize = 10
                };

                Canvas.SetLeft(label, 4);
                Canvas.SetTop(label, y - 10);

                canvas.Children.Add(label);
            }

            for (int i = 0; i <= 6; i++)
            {
                double x = (i / 6.0) * width;

                Line grid = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = height,
                    Stroke = HdtBrush("HdtGraphGridBrush", new SolidColorBrush(
                        Color.FromRgb(37, 37, 37))),
                    StrokeThickness = 1,
                    Opacity = 0.75
                };

                canvas.Children.Add(grid);

                int seconds = 60 - (i * 10);

                // Only the 60s label at the left edge is skipped, so this graph also prints 0s at
                // its right edge.
                if (seconds != 60)
                {
                    TextBlock timeLabel = new TextBlock
                    {
                        Text = $"{seconds}s",
                        Foreground = HdtMutedTextBrush,
                        FontSize = 9
                    };

                    Canvas.SetLeft(timeLabel, x + 2);
                    Canvas.SetTop(timeLabel, height - 16);

                    canvas.Children.Add(timeLabel);
                }
            }

            // A single point cannot form a line and would divide by zero in the x step, so the
            // graph stops after the grid.
            if (values.Count < 2)
                return;

            Polygon area = new Polygon
            {
                Fill = _fanGraphBrush,
                Opacity = 0.18
            };

            Polyline line = new Polyline
            {
                Stroke = _fanGraphBrush,
                StrokeThickness = 2.2,
                Effect = HdtRedGlowEffect
            };

            // The polygon is anchored at the bottom-left and bottom-right corners so the shaded
            // area closes along the baseline.
            area.Points.Add(new Point(0, height));

            for (int i = 0; i < values.Count; i++)
            {
                double x = (i / (double)(values.Count - 1)) * width;

                double percent = Math.Clamp(values[i], 0, 100);

                double y = height - (percent / 100.0 * height);

                line.Points.Add(new Point(x, y));
                area.Points.Add(new Point(x, y));
            }

            area.Points.Add(new Point(width, height));

            canvas.Children.Add(area);
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Shows a borderless modal yes/no window centred on the owner, styled with the theme
        /// brushes, and returns true only when Yes was clicked.
        /// </summary>
        private bool ShowHdtVfWriteConfirmation(Window owner, string message)
        {
            // WPF allows AllowsTransparency only together with WindowStyle.None. The transparent
            // background leaves the bordered shell below as the only visible frame.
            Window dialog = new Window
            {
                Title = "HDTeX — Confirm V/F write",
                Owner = owner,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                ShowInTaskbar = false,
                Background = Brushes.Transparent,
                Foreground = HdtBrush("HdtTextBrush"),
            };

            Border shell = new Border
            {
                Background = HdtBrush("HdtPanelBrush"),
                BorderBrush = HdtBrush("HdtSoftBorderBrush"),
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true,
            };
            dialog.Content = shell;

            StackPanel root = new StackPanel();
            shell.Child = root;

            Border title = new Border
            {
                Background = HdtBrush("HdtRowBrush"),
                Padding = new Thickness(16, 11, 16, 11),
            };
            title.Child = new TextBlock
            {
                Text = "HDTeX  —  CONFIRM V/F WRITE",
                FontWeight = FontWeights.Bold,
                Foreground = HdtBrush("HdtTextBrush"),
            };
            root.Children.Add(title);

            StackPanel content = new StackPanel
            {
                Margin = new Thickness(20, 18, 20, 20),
            };
            root.Children.Add(content);

            content.Children.Add(new TextBlock
            {
                Text = "VOLTAGE SETTINGS",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = HdtBrush("HdtWakeButtonBrush"),
                Margin = new Thickness(0, 0, 0, 14),
            });

            content.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 23,
                Foreground = HdtBrush("HdtTextBrush"),
                Margin = new Thickness(0, 0, 0, 22),
            });

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(buttons);

            Button no = new Button
            {
                Content = "No",
                Width = 105,
                Height = 36,
                Margin = new Thickness(0, 0, 10, 0),
                IsCancel = true,
                Style = (Style)FindResource("GrayButtonStyle")
            };

            Button yes = new Button
            {
                Content = "Yes",
                Width = 105,
                Height = 36,
                IsDefault = true,
                Style = (Style)FindResource("GrayButtonStyle")
            };

            buttons.Children.Add(no);
            buttons.Children.Add(yes);

            // Setting DialogResult on a window opened with ShowDialog closes it and becomes the
            // value ShowDialog returns.
            no.Click += (_, __) =>
            {
                dialog.DialogResult = false;
            };
            yes.Click += (_, __) =>
            {
                dialog.DialogResult = true;
            };

            // ShowDialog returns a nullable bool; anything other than true, including a window
            // closed without either button, counts as a refusal.
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Shows the operation on the first line, a blank line, then the error text in a modal
        /// error box with a single OK button.
        /// </summary>
        private void ShowOverclockError(string operation, string errorMessage)
        {
            MessageBox.Show(
                $"{operation}\n\n{errorMessage}",
                "HDTeX - Overclock",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        // =========================
        // TITLE BAR
        // =========================

        private void TitleBar_MouseLeftButtonDown(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the state is checked before
            // dragging the borderless window.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            if (CloseToTrayMenuItem.IsChecked == true)
            {
                // "Close to Tray" doubles as the minimize behavior: the minimize
                // button hides the window into the tray instead of minimizing.
                Hide();
                // Hiding the window alone is not enough to keep it out of the taskbar, so the
                // taskbar entry is switched off as well, and the tray icon is made visible when
                // one exists so the window can be restored.
                ShowInTaskbar = false;

                if (trayIcon != null)
                    trayIcon.Visible = true;
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Restores the window from the tray or from being minimised: Show undoes Hide, the Normal
        /// state undoes Minimized, and Activate brings it to the front.
        /// </summary>
        private void Reopen_Click(object sender, RoutedEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Clears only the recorded peak values; histories and graphs are left as they are.
        /// </summary>
        private void ResetMax_Click(object sender, RoutedEventArgs e)
        {
            maxSensorValues.Clear();
            infoMaxValues.Clear();
            gpuInfoMax.Clear();
        }

        /// <summary>
        /// Clears peaks and all six histories, empties the four CPU and GPU temperature and usage
        /// canvases at once, and restarts statsStartTime from the local clock.
        /// </summary>
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            maxSensorValues.Clear();
            infoMaxValues.Clear();
            gpuInfoMax.Clear();

            cpuTempHistory.Clear();
            cpuUsageHistory.Clear();
            gpuTempHistory.Clear();
            gpuUsageHistory.Clear();
            cpuFanHistory.Clear();
            gpuFanHistory.Clear();

            CpuTempCanvas.Children.Clear();
            CpuUsageCanvas.Children.Clear();
            GpuTempCanvas.Children.Clear();
            GpuUsageCanvas.Children.Clear();

            statsStartTime = DateTime.Now;
        }

        // =========================
        // START WITH WINDOWS
        // =========================

        private void LoadStartupState()
        {
            try
            {
                // The Run key is opened read-only; start with Windows counts as on whenever the
                // value exists, whatever command it holds.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run",
                    false))
                {
                    StartWithWindowsMenuItem.IsChecked =
                        key?.GetValue("HDTeX") != null;

                    using (RegistryKey hdtex = Registry.CurrentUser.OpenSubKey(
                        @"Software\HDTeX",
                        false))
                    {
                        // Stored as REG_DWORD 0/1.
                        bool startMinimized = Convert.ToInt32(
                            hdtex?.GetValue(
                                "StartMinimizedToTray",
                                0)) == 1;

                        bool closeToTray = Convert.ToInt32(
                            hdtex?.GetValue(
                                "ClosingMinimizesToTray",
                                0)) == 1;

                        // Start minimised is shown as on only while start with Windows is also on,
                        // even if the stored flag is 1.
                        StartMinimizedMenuItem.IsChecked =
                            StartWithWindowsMenuItem.IsChecked &&
                            startMinimized;

                        CloseToTrayMenuItem.IsChecked = closeToTray;
                    }
                }
            }
            catch
            {
                // Any registry failure shows all three options as off instead of letting startup
                // fail.
                StartWithWindowsMenuItem.IsChecked = false;
                StartMinimizedMenuItem.IsChecked = false;
                CloseToTrayMenuItem.IsChecked = false;
            }
        }

        /// <summary>
        /// Restores the saved skin index, using 0 when the key is missing, the value is not a DWORD
        /// or reading fails.
        /// </summary>
        private void LoadThemeState()
        {
            try
            {
                using (RegistryKey hdtex = Registry.CurrentUser.OpenSubKey(
                    @"Software\Valrara\HDTeX",
                    false))
                {
                    object value = hdtex?.GetValue("ThemeSkinIndex");

                    // Only a REG_DWORD comes back as an int, so a string value falls to 0.
                    // Out-of-range numbers are pinned, so 15 becomes 12 and -3 becomes 0.
                    if (value is int savedIndex)
                        currentThemeSkinIndex = Math.Clamp(savedIndex, 0, 12);
                    else
                        currentThemeSkinIndex = 0;
                }
            }
            catch
            {
                currentThemeSkinIndex = 0;
            }
        }

        private void SaveThemeState()
        {
            try
            {
                // CreateSubKey opens the key for writing, creating it first if it does not exist
                // yet, so the first save works on a clean profile.
                using (RegistryKey hdtex = Registry.CurrentUser.CreateSubKey(
                    @"Software\Valrara\HDTeX"))
                {
                    hdtex.SetValue(
                        "ThemeSkinIndex",
                        currentThemeSkinIndex,
                        RegistryValueKind.DWord);
                }
            }
            catch
            {
                // Theme preference should never crash the app.
            }
        }

        /// <summary>
        /// Saves the two tray options where LoadStartupState reads them, as REG_DWORD 0/1.
        /// </summary>
        private void StartMinimized_Click(object sender, RoutedEventArgs e) =>
            SaveTrayOption("StartMinimizedToTray", StartMinimizedMenuItem.IsChecked);

        /// <summary>
        /// Saves the close-to-tray option in the same key and format as the start-minimised option,
        /// where LoadStartupState reads it on the next start.
        /// </summary>
        private void CloseToTray_Click(object sender, RoutedEventArgs e) =>
            SaveTrayOption("ClosingMinimizesToTray", CloseToTrayMenuItem.IsChecked);

        /// <summary>
        /// Writes the option as DWORD 1 or 0 under the per-user key, creating the key if needed.
        /// Unlike the theme save, registry errors are not caught here.
        /// </summary>
        private static void SaveTrayOption(string name, bool on)
        {
            using (RegistryKey hdtex = Registry.CurrentUser.CreateSubKey(@"Software\HDTeX"))
                hdtex.SetValue(name, on ? 1 : 0, RegistryValueKind.DWord);
        }

        private void StartWithWindows_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // MainModule can be null, in which case the path of the executing assembly is used
                // instead.
                string exePath = Process.GetCurrentProcess().MainModule?.FileName
                              ?? Assembly.GetExecutingAssembly().Location;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run",
                    true))
                {
                    // If the Run key cannot be opened, the click does nothing, and the menu check
                    // stays as the user set it.
                    if (key == null)
                        return;

                    if (StartWithWindowsMenuItem.IsChecked)
                    {
                        // Delayed launch: wait a few seconds after logon, then start the app.
                        string command =
                            "cmd.exe /c timeout /t 5 /nobreak >nul && start \"\" \"" + exePath + "\"";

                        key.SetValue(
                            "HDTeX",
                            command,
                            RegistryValueKind.String);
                    }
                    else
                    {
                        // Passing false means a value that is already missing is not an error.
                        key.DeleteValue("HDTeX", false);
                        // Start minimised only applies to a launch at logon, so it is switched off
                        // and stored as 0 together with the Run value; otherwise LoadStartupState
                        // would still find the old flag.
                        StartMinimizedMenuItem.IsChecked = false;

                        using (RegistryKey hdtex =
                            Registry.CurrentUser.CreateSubKey(@"Software\HDTeX"))
                        {
                            hdtex.SetValue(
                                "StartMinimizedToTray",
                                0,
                                RegistryValueKind.DWord);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the path or writing the registry is shown in a themed
                // modal dialog owned by this window, rather than crashing the click.
                new ThemedMessageDialog(
                    "HDTeX - Start with Windows Error",
                    ex.Message,
                    "OK",
                    false)
                {
                    Owner = this
                }.ShowDialog();
            }
        }
    }
}
