/*
 * Builds the collapsible card for one motherboard fan or pump channel, and draws and edits its
 * temperature-to-speed curve. CreateBoardFanCard creates the header, the Auto/Manual controls, a
 * temperature source picker for case fans, and the curve canvas. It stores these controls on the
 * channel object so the other methods can read and update them. Its event handlers switch the
 * channel between Auto, Manual and Curve modes by calling RestoreBoardFanBios, ApplyBoardFanManual
 * or ApplyBoardFanCurve. RenderBoardFanCurve redraws the plot from ch.Temps and ch.Speeds,
 * BoardCurveMouseMove writes dragged values back into ch.Speeds, and BoardCurveSpeed interpolates
 * a speed for a temperature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System.Windows.Interop;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        private Expander CreateBoardFanCard(BoardFanChannel ch)
        {
            var boardFanType = BoardFanKind(ch.Control.Name);
            // Only the card for the CPU fan starts expanded; every other kind of channel starts
            // collapsed.
            var isCpuFan = boardFanType == "CPU FAN";
            var expander = new Expander
            {
                IsExpanded = isCpuFan,
                Margin = new Thickness(0, 0, 10, 8)
            };
            // A resource reference is used instead of a fixed style, so the card picks up the new
            // style if the resource is replaced.
            expander.SetResourceReference(FrameworkElement.StyleProperty, "FanControlExpanderStyle");

            var headerGrid = new Grid { Margin = new Thickness(2, 2, 2, 4) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Despite its name, this is a total count: every controllable fan sensor of kind PUMP
            // across all non-GPU fan hardware. It is not limited to the channels in
            // _boardFanChannels.
            var pumpIndex = Enumerable.SelectMany(AllFanHardware().Where(h => !IsGpuHardware(h)), h => h.Sensors).Count(s => s.SensorType == SensorType.Fan && s.Control != null && BoardFanKind(s.Name) == "PUMP");
            // This is the channel's 1-based position among the pumps that come before it in
            // _boardFanChannels. For example, with channels [CPU FAN, PUMP, CASE FAN, PUMP], the
            // second pump counts one earlier pump and gets 2.
            var boardPumpIndex = _boardFanChannels.TakeWhile(c => c != ch).Count(c => BoardFanKind(c.Control.Name) == "PUMP") + 1;
            string boardFanTitle;
            switch (boardFanType)
            {
                case "CPU FAN":
                    boardFanTitle = "CPU FAN";
                    break;
                case "PUMP":
                    // When the system has at most one pump, that pump is called "CPU PUMP";
                    // otherwise each pump is numbered by its position, such as "PUMP #2".
                    boardFanTitle = pumpIndex <= 1 ? "CPU PUMP" : $"PUMP #{boardPumpIndex}";
                    break;
                case "CASE FAN":
                    // Case fans are numbered the same way, by counting the earlier CASE FAN
                    // channels and adding one.
                    boardFanTitle = $"CASE FAN #{_boardFanChannels.TakeWhile(c => c != ch).Count(c => BoardFanKind(c.Control.Name) == "CASE FAN") + 1}";
                    break;
                default:
                    // Any other kind uses the kind string itself as its title.
                    boardFanTitle = boardFanType;
                    break;
            }

            var title = new TextBlock
            {
                Text = boardFanTitle,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            DynamicResource(title, TextBlock.ForegroundProperty, "HdtTextBrush");

            // The header RPM and mode texts are kept on the channel, so the values stay visible
            // while the card is collapsed and other code can update them.
            ch.HeaderRpmText = new TextBlock { Text = "0 RPM", FontSize = 10, Margin = new Thickness(8, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            DynamicResource(ch.HeaderRpmText, TextBlock.ForegroundProperty, "HdtMutedTextBrush");
            Grid.SetColumn(ch.HeaderRpmText, 1);
            ch.HeaderModeText = new TextBlock { Text = "Auto", FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
            DynamicResource(ch.HeaderModeText, TextBlock.ForegroundProperty, "HdtValueTextBrush");
            Grid.SetColumn(ch.HeaderModeText, 2);

            headerGrid.Children.Add(title);
            headerGrid.Children.Add(ch.HeaderRpmText);
            headerGrid.Children.Add(ch.HeaderModeText);
            expander.Header = headerGrid;

            var content = new StackPanel();
            expander.Content = content;

            var infoBox = new Border { Padding = new Thickness(10, 6, 10, 7), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 8) };
            DynamicResource(infoBox, Border.BackgroundProperty, "HdtCardBrush");
            DynamicResource(infoBox, Border.BorderBrushProperty, "HdtSoftBorderBrush");
            var info = new StackPanel();
            infoBox.Child = info;
            content.Children.Add(infoBox);

            var hwName = new TextBlock { Text = ch.Hardware.Name, FontSize = 9, Margin = new Thickness(0, 0, 0, 4) };
            DynamicResource(hwName, TextBlock.ForegroundProperty, "HdtMutedTextBrush");
            info.Children.Add(hwName);

            var pump = boardFanType == "PUMP";

            // Auto starts checked and the slider and input start disabled, so a new card begins in
            // Auto mode. Its Checked handler is only attached further down, so this initial value
            // applies no fan setting.
            ch.Auto = new CheckBox { Content = pump ? "Automatic pump control" : "Automatic fan control", IsChecked = true, Margin = new Thickness(0, 4, 0, 5), Padding = new Thickness(4, -2, 0, 0) };
            DynamicResource(ch.Auto, Control.ForegroundProperty, "HdtTextBrush");
            info.Children.Add(ch.Auto);

            var speedGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            speedGrid.ColumnDefinitions.Add(new ColumnDefinition());
            speedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var speedLabel = new TextBlock { Text = pump ? "Pump Speed" : "Fan Speed", FontWeight = FontWeights.SemiBold };
            DynamicResource(speedLabel, TextBlock.ForegroundProperty, "HdtTextBrush");
            ch.SpeedText = new TextBlock { Text = "Auto", FontWeight = FontWeights.SemiBold };
            DynamicResource(ch.SpeedText, TextBlock.ForegroundProperty, "HdtValueTextBrush");
            Grid.SetColumn(ch.SpeedText, 1);
            speedGrid.Children.Add(speedLabel);
            speedGrid.Children.Add(ch.SpeedText);
            info.Children.Add(speedGrid);

            ch.RpmText = new TextBlock { Text = "RPM: --", FontSize = 9, Margin = new Thickness(0, 2, 0, 4) };
            DynamicResource(ch.RpmText, TextBlock.ForegroundProperty, "HdtMutedTextBrush");
            info.Children.Add(ch.RpmText);

            // The slider works in percent from 0 to 100. It starts at 100 and stays disabled until
            // Auto is unchecked.
            ch.Slider = new Slider { Minimum = 0, Maximum = 100, Value = 100, IsEnabled = false, Margin = new Thickness(0, 2, 0, 4) };
            ch.Slider.SetResourceReference(FrameworkElement.StyleProperty, "ModernSliderDark");
            info.Children.Add(ch.Slider);

            // The five columns hold the label, a 10 px gap, the 76 px input, a 5 px gap and the
            // percent sign.
            var manualRow = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            manualRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            manualRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            manualRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            manualRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            manualRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = new TextBlock { Text = "Manual value", VerticalAlignment = VerticalAlignment.Center, Opacity = .65 };
            DynamicResource(label, TextBlock.ForegroundProperty, "HdtTextBrush");
            manualRow.Children.Add(label);
            ch.ManualInput = new TextBox { Width = 76, Height = 20, Padding = new Thickness(2, 0, 2, 0), Text = "100", HorizontalContentAlignment = HorizontalAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center, IsEnabled = false };
            ch.ManualInput.SetResourceReference(FrameworkElement.StyleProperty, "OverclockInputTextBoxStyle");
            Grid.SetColumn(ch.ManualInput, 2);
            manualRow.Children.Add(ch.ManualInput);
            var percent = new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Opacity = .75 };
            DynamicResource(percent, TextBlock.ForegroundProperty, "HdtTextBrush");
            Grid.SetColumn(percent, 4);
            manualRow.Children.Add(percent);
            info.Children.Add(manualRow);

            // Only case fans get a temperature source selector. Other kinds never create
            // TemperatureSourceCombo in this method.
            if (boardFanType == "CASE FAN")
            {
                var sourceBox = new Border { Padding = new Thickness(10, 8, 10, 8), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 8) };
                DynamicResource(sourceBox, Border.BackgroundProperty, "HdtCardBrush");
                DynamicResource(sourceBox, Border.BorderBrushProperty, "HdtSoftBorderBrush");
                var sourceRow = new Grid();
                sourceRow.ColumnDefinitions.Add(new ColumnDefinition());
                sourceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
                var sourceLabel = new TextBlock { Text = "Temperature Source", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
                DynamicResource(sourceLabel, TextBlock.ForegroundProperty, "HdtTextBrush");
                ch.TemperatureSourceCombo = new ComboBox { Height = 22, HorizontalContentAlignment = HorizontalAlignment.Center };
                ch.TemperatureSourceCombo.SetResourceReference(FrameworkElement.StyleProperty, "FanControlComboBoxStyle");
                Grid.SetColumn(ch.TemperatureSourceCombo, 1);
                sourceRow.Children.Add(sourceLabel);
                sourceRow.Children.Add(ch.TemperatureSourceCombo);
                sourceBox.Child = sourceRow;
                content.Children.Add(sourceBox);
                // The source list is filled before SelectionChanged is attached, so the first fill
                // does not apply a curve. The handler reads ch.Curve, which is only created
                // further down. The chosen source's key is taken before the refresh, which
                // selects that key; a cleared selection keeps the key.
                RefreshBoardFanTemperatureSources(ch);
                ch.TemperatureSourceCombo.SelectionChanged += (s, e) => { if (ch.TemperatureSourceCombo.SelectedItem is BoardFanTemperatureSource source) ch.TemperatureSourceKey = source.Key; RefreshBoardFanTemperatureSources(ch); if (ch.Curve.IsChecked.GetValueOrDefault()) ApplyBoardFanCurve(ch); };
            }

            var curveBox = new Border { Padding = new Thickness(10), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 4) };
            DynamicResource(curveBox, Border.BackgroundProperty, "HdtCardBrush");
            DynamicResource(curveBox, Border.BorderBrushProperty, "HdtSoftBorderBrush");
            content.Children.Add(curveBox);

            var curvePanel = new StackPanel();
            curveBox.Child = curvePanel;
            var curveHeader = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            curveHeader.ColumnDefinitions.Add(new ColumnDefinition());
            curveHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var curveTitle = new TextBlock { Text = pump ? "PUMP CURVE" : "FAN CURVE", FontSize = 11, FontWeight = FontWeights.Bold };
            DynamicResource(curveTitle, TextBlock.ForegroundProperty, "HdtTextBrush");
            // The curve checkbox can only be ticked when a temperature can be read for the
            // channel's current source key. This check is made once, when the card is built.
            ch.Curve = new CheckBox { Content = pump ? "Pump Speed (%)" : "Fan Speed (%)", IsEnabled = ReadBoardFanTemperature(ch.TemperatureSourceKey) != null, Margin = new Thickness(0, 0, 5, 0) };
            DynamicResource(ch.Curve, Control.ForegroundProperty, "HdtMutedTextBrush");
            Grid.SetColumn(ch.Curve, 1);
            curveHeader.Children.Add(curveTitle);
            curveHeader.Children.Add(ch.Curve);
            curvePanel.Children.Add(curveHeader);

            // Height and clipping keep the dots and labels inside the plot. The fixed height also
            // matters because RenderBoardFanCurve skips drawing at 40 px or less.
            ch.Canvas = new Canvas { Height = 164, Background = Brushes.Transparent, ClipToBounds = true, IsEnabled = false };
            // The plot's faint translucent black background separates it from the card behind it.
            var plotBox = new Border { Child = ch.Canvas, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Color.FromArgb(0x17, 0, 0, 0)), Padding = new Thickness(7), Height = 164 };
            DynamicResource(plotBox, Border.BorderBrushProperty, "HdtSoftBorderBrush");
            curvePanel.Children.Add(plotBox);

            // The line ignores hit tests, so mouse presses over it reach the dots beneath.
            ch.Line = new Polyline { StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
            DynamicResource(ch.Line, Shape.StrokeProperty, "HdtRedBrush");
            ch.Canvas.Children.Add(ch.Line);

            // One draggable dot and one value label are created for each entry in ch.Speeds. The
            // list positions of Points and Labels must match the Speeds indices, because the
            // render and drag code look them up by index.
            for (var i = 0; i < ch.Speeds.Length; i++)
            {
                // The loop counter is copied so that each dot's handlers keep their own index
                // instead of sharing the final value of i.
                var idx = i;
                var dot = new Ellipse { Width = 14, Height = 14, Cursor = Cursors.SizeNS };
                DynamicResource(dot, Shape.FillProperty, "HdtMutedTextBrush");
                var valueLabel = new TextBlock { FontSize = 9, IsHitTestVisible = false };
                DynamicResource(valueLabel, TextBlock.ForegroundProperty, "HdtRedBrush");
                // Mouse capture keeps the drag going when the pointer leaves the small dot.
                // Setting DragIndex tells BoardCurveMouseMove which speed to edit.
                dot.MouseLeftButtonDown += (s, e) => { ch.DragIndex = idx; ((UIElement)s).CaptureMouse(); e.Handled = true; };
                // Releasing the button ends the drag by setting DragIndex to -1, and applies the
                // finished curve again if Curve mode is on.
                dot.MouseLeftButtonUp += (s, __) => { ch.DragIndex = -1; ((UIElement)s).ReleaseMouseCapture(); if (ch.Curve.IsChecked.GetValueOrDefault()) ApplyBoardFanCurve(ch); };
                ch.Points.Add(dot);
                ch.Labels.Add(valueLabel);
                // Each label is added before its dot, so the dot is drawn on top of it; the
                // polyline, added first, sits under both.
                ch.Canvas.Children.Add(valueLabel);
                ch.Canvas.Children.Add(dot);
            }

            // While a dot holds mouse capture, its MouseMove events bubble up to the canvas, so
            // this one handler follows any dragged point.
            ch.Canvas.MouseMove += (s, e) => { BoardCurveMouseMove(ch, e); };
            // Every position depends on the canvas's actual size, so the plot is redrawn on each
            // resize. Before the first layout the size is zero, and rendering returns early.
            ch.Canvas.SizeChanged += (_, __) => RenderBoardFanCurve(ch);

            var curveHint = new TextBlock { Text = pump ? "Drag a point vertically to change pump speed." : "Drag a point vertically to change fan speed.", FontSize = 9, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 7, 0, 0) };
            DynamicResource(curveHint, TextBlock.ForegroundProperty, "HdtMutedTextBrush");
            curvePanel.Children.Add(curveHint);

            // Switching to Auto disables the manual controls and clears Curve, which raises
            // Curve.Unchecked. Firmware control is restored unless the window is closing.
            ch.Auto.Checked += (s, e) => { ch.Slider.IsEnabled = false; ch.ManualInput.IsEnabled = false; ch.Curve.IsChecked = false; UpdateBoardFanModeLabels(ch); if (!_isClosing) RestoreBoardFanBios(ch); };
            // When Curve.Checked sets Auto to false, this handler runs while Curve is already
            // checked. It briefly enables the slider but skips the manual apply, and the Curve
            // handler then disables the slider again.
            ch.Auto.Unchecked += (s, e) => { ch.Slider.IsEnabled = true; ch.ManualInput.IsEnabled = true; UpdateBoardFanModeLabels(ch); if (!ch.Curve.IsChecked.GetValueOrDefault()) ApplyBoardFanManual(ch, (float)ch.Slider.Value); };
            // Slider moves are sent to the fan only in Manual mode, meaning neither Auto nor Curve
            // is on.
            ch.Slider.ValueChanged += (s, e) => { if (!ch.Auto.IsChecked.GetValueOrDefault() && !ch.Curve.IsChecked.GetValueOrDefault()) ApplyBoardFanManual(ch, (float)e.NewValue); };
            // On Enter, text that parses is clamped to 0–100, and the input is rewritten with the
            // slider value truncated to an integer. For example, "150" becomes 100 and "42.7"
            // shows as 42. Text that does not parse is ignored.
            ch.ManualInput.KeyDown += (s, e) => { if (e.Key == Key.Enter && float.TryParse(ch.ManualInput.Text, out var v)) { ch.Slider.Value = Math.Clamp(v, 0, 100); ch.ManualInput.Text = ((int)ch.Slider.Value).ToString(); if (!ch.Curve.IsChecked.GetValueOrDefault()) ApplyBoardFanManual(ch, (float)ch.Slider.Value); e.Handled = true; } };
            // Clearing Auto first makes its Unchecked handler run before the slider is disabled
            // and the curve is drawn and applied.
            ch.Curve.Checked += (s, e) => { ch.Auto.IsChecked = false; ch.Slider.IsEnabled = false; ch.ManualInput.IsEnabled = false; RenderBoardFanCurve(ch); ApplyBoardFanCurve(ch); UpdateBoardFanModeLabels(ch); };
            // Leaving the curve for Manual applies the slider value; leaving it for Auto keeps the
            // slider and input disabled.
            ch.Curve.Unchecked += (s, e) => { var manual = !ch.Auto.IsChecked.GetValueOrDefault(); ch.Slider.IsEnabled = manual; ch.ManualInput.IsEnabled = manual; UpdateBoardFanModeLabels(ch); if (manual) ApplyBoardFanManual(ch, (float)ch.Slider.Value); };

            return expander;
        }

        /// <summary>
        /// Only the grid and axis elements listed in ch.GridElements are removed and rebuilt on
        /// each call. The polyline, dots and value labels are reused and only moved.
        /// </summary>
        private void RenderBoardFanCurve(BoardFanChannel ch)
        {
            var width = ch.Canvas.ActualWidth;
            var height = ch.Canvas.ActualHeight;
            if (width <= 40 || height <= 40) return;

            foreach (var e in ch.GridElements) ch.Canvas.Children.Remove(e);
            ch.GridElements.Clear();

            // The left margin makes room for the percent labels and the bottom margin for the
            // temperature labels. BoardCurveMouseMove repeats the top and bottom values, so the
            // two must match.
            const double left = 32, right = 8, top = 8, bottom = 22;
            var plotW = width - left - right;
            var plotH = height - top - bottom;

            // Six horizontal lines mark 100% down to 0% in steps of 20. For example, at a height
            // of 164 the plot height is 134, so i=1 lands at y=34.8 with the label 80%.
            for (var i = 0; i <= 5; i++)
            {
                var y = top + plotH * i / 5;
                var grid = new Line { X1 = left, Y1 = y, X2 = width - right, Y2 = y, StrokeThickness = 1, IsHitTestVisible = false };
                DynamicResource(grid, Shape.StrokeProperty, "HdtGraphGridBrush");
                // Grid lines are inserted at index 0 so they stay behind the curve, the dots and
                // the labels.
                ch.Canvas.Children.Insert(0, grid);
                ch.GridElements.Add(grid);
                // The bottom line has no percent label; the single "0" label added below marks
                // that corner.
                if (i < 5)
                {
                    var label = new TextBlock { Text = $"{100 - i * 20}%", FontSize = 9, IsHitTestVisible = false };
                    DynamicResource(label, TextBlock.ForegroundProperty, "HdtMutedTextBrush");
                    Canvas.SetLeft(label, 0);
                    Canvas.SetTop(label, y - 6);
                    ch.Canvas.Children.Add(label);
                    ch.GridElements.Add(label);
                }
            }
            for (var i = 0; i < ch.Temps.Length; i++)
            {
                // Columns are spaced evenly by index, not by temperature value. Dividing by
                // Length-1 needs at least two temperature points.
                var x = left + plotW * i / (ch.Temps.Length - 1);
                var grid = new Line { X1 = x, Y1 = top, X2 = x, Y2 = top + plotH, StrokeThickness = 1, IsHitTestVisible = false };
                DynamicResource(grid, Shape.StrokeProperty, "HdtGraphGridBrush");
                ch.Canvas.Children.Insert(0, grid);
                ch.GridElements.Add(grid);
                var label = new TextBlock { Text = $"{ch.Temps[i]}°C", FontSize = 9, IsHitTestVisible = false };
                DynamicResource(label, TextBlock.ForegroundProperty, "HdtMutedTextBrush");
                Canvas.SetLeft(label, x - 12);
                Canvas.SetTop(label, top + plotH + 4);
                ch.Canvas.Children.Add(label);
                ch.GridElements.Add(label);
            }
            var zeroLabel = new TextBlock { Text = "0", FontSize = 9, IsHitTestVisible = false };
            DynamicResource(zeroLabel, TextBlock.ForegroundProperty, "HdtMutedTextBrush");
            Canvas.SetLeft(zeroLabel, 0);
            Canvas.SetTop(zeroLabel, top + plotH + 4);
            ch.Canvas.Children.Add(zeroLabel);
            ch.GridElements.Add(zeroLabel);

            ch.Line.Points.Clear();
            for (var i = 0; i < ch.Speeds.Length; i++)
            {
                var x = left + plotW * i / (ch.Speeds.Length - 1);
                // Speed 100 maps to the top of the plot and 0 to the bottom. For example, 50% with
                // a plot height of 134 gives y = 8 + 67 = 75.
                var y = top + plotH * (100 - ch.Speeds[i]) / 100.0;
                ch.Line.Points.Add(new System.Windows.Point(x, y));
                // Each dot is shifted by 7, half its 14 px size, so that it is centred on the
                // point.
                Canvas.SetLeft(ch.Points[i], x - 7);
                Canvas.SetTop(ch.Points[i], y - 7);
                ch.Labels[i].Text = $"{ch.Speeds[i]}%";
                Canvas.SetLeft(ch.Labels[i], x - 10);
                // The value label sits 22 px above its point and is clamped to 0 so it stays
                // inside the canvas.
                Canvas.SetTop(ch.Labels[i], Math.Max(0, y - 22));
            }
        }

        private void BoardCurveMouseMove(BoardFanChannel ch, MouseEventArgs e)
        {
            // Moves are ignored unless a dot is being dragged and the left button is still down.
            if (ch.DragIndex < 0 || e.LeftButton != MouseButtonState.Pressed) return;
            var height = ch.Canvas.ActualHeight;
            if (height <= 40) return;
            const double top = 8, bottom = 22;
            var plotH = height - top - bottom;
            // The pointer is clamped to the plot area, and then the render mapping is inverted.
            // For example, with a plot height of 134, y=75 gives 100 − 67·100/134 = 50.
            var y = Math.Clamp(e.GetPosition(ch.Canvas).Y, top, top + plotH);
            var speed = (int)Math.Round(100 - ((y - top) * 100 / plotH));
            ch.Speeds[ch.DragIndex] = Math.Clamp(speed, 0, 100);
            // The curve is redrawn on every move, and sent to the fan live while Curve mode is on.
            RenderBoardFanCurve(ch);
            if (ch.Curve.IsChecked.GetValueOrDefault())
                ApplyBoardFanCurve(ch);
        }

        /// <summary>
        /// Speed is linearly interpolated between neighbouring curve points and held flat beyond
        /// the first and last temperatures. For example, between 40°C at 30% and 60°C at 70%, a
        /// reading of 50 gives 30 + 0.5·40 = 50.
        /// </summary>
        private static float BoardCurveSpeed(BoardFanChannel ch, float temp)
        {
            if (temp <= ch.Temps[0]) return ch.Speeds[0];
            var last = ch.Temps.Length - 1;
            if (temp >= ch.Temps[last]) return ch.Speeds[last];
            for (var i = 0; i < last; i++)
                if (temp >= ch.Temps[i] && temp <= ch.Temps[i + 1])
                    return ch.Speeds[i] + ((temp - ch.Temps[i]) / (ch.Temps[i + 1] - ch.Temps[i])) * (ch.Speeds[i + 1] - ch.Speeds[i]);
            // This is reached only when no segment matches, for example when the temperature is
            // NaN, because every comparison above is then false.
            return 100;
        }
    }
}
