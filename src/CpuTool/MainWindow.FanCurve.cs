/*
 * Runs the GPU fan-curve editor and the Auto/Manual/Curve fan modes, plus the Enter handlers for
 * the overclock inputs and the CPU benchmark score panel. Curve speeds live in _fanCurveSpeeds,
 * index-aligned with _fanCurveTemperatures, the point ellipses and the value labels. The canvas
 * SizeChanged handler creates those elements once, and each render maps the speeds to pixels.
 * Dragging a point rewrites one speed, shifts its neighbours so the curve never falls with rising
 * temperature, redraws, persists through SaveCurrentFanControlState and, in Curve mode, applies
 * the result. Code that sets the mode checkboxes wraps the change in _updatingFanControlMode so
 * FanCurveCheckBox_Changed returns at once instead of re-applying and saving.
 */
using System.Security.Principal;
using CpuTool.Overclock.FanControl;
using CpuTool.Overclock.OC;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace CpuTool;

public partial class MainWindow: Window
{
    /// <summary>
    /// Places every point, its value label and the polyline from the current speeds and canvas
    /// size. It returns until SizeChanged has created the elements, because the loop indexes the
    /// element lists by the temperature index, and while the canvas still has no size.
    /// </summary>
    private void RenderFanCurveEditor()
    {
        if (!_fanCurveEditorInitialized || FanCurveCanvas.ActualWidth <= 0 || FanCurveCanvas.ActualHeight <= 0)
            return;

        var width = FanCurveCanvas.ActualWidth;
        var height = FanCurveCanvas.ActualHeight;

        var points = new PointCollection();

        for (var i = 0; i < _fanCurveTemperatures.Length; i++)
        {
            var x = GetFanCurvePointX(_fanCurveTemperatures[i], width);
            var y = GetFanCurvePointY(_fanCurveSpeeds[i], height);

            var ellipse = _fanCurvePointElements[i];
            var ellipseHalfWidth = ellipse.Width / 2.0;
            var ellipseHalfHeight = ellipse.Height / 2.0;

            // Keeps each dot fully inside the canvas by clamping its centre half a dot in from
            // each edge. With width 200 and a 10 px dot, x stays within 5..195, so a 0% point
            // drawn at y = height is lifted by 5. Math.Max stops the upper bound falling below the
            // lower on a tiny canvas, since Math.Clamp throws when min exceeds max. The polyline
            // uses the clamped point, so the line still meets the dot.
            x = Math.Clamp(x, ellipseHalfWidth, Math.Max(ellipseHalfWidth, width - ellipseHalfWidth));
            y = Math.Clamp(y, ellipseHalfHeight, Math.Max(ellipseHalfHeight, height - ellipseHalfHeight));

            points.Add(new Point(x, y));

            Canvas.SetLeft(ellipse, x - ellipseHalfWidth);
            Canvas.SetTop(ellipse, y - ellipseHalfHeight);

            var valueLabel = _fanCurveValueLabels[i];
            valueLabel.Text = $"{_fanCurveSpeeds[i]}%";
            // Layout has not run yet, so the label is measured with unlimited space to get its
            // natural DesiredSize, which is needed to centre it.
            valueLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            var labelLeft = x - valueLabel.DesiredSize.Width / 2.0;
            var labelTop = y - valueLabel.DesiredSize.Height - 8;

            // The label normally sits 8 px above the dot; a dot near the top edge gets its label 8
            // px below instead.
            if (labelTop < 0)
                labelTop = y + 8;

            // Math.Max(0, ...) keeps the range valid when a label is wider than the canvas;
            // otherwise the label is kept within the left and right edges.
            labelLeft = Math.Clamp(
                labelLeft,
                0,
                Math.Max(0, width - valueLabel.DesiredSize.Width));

            Canvas.SetLeft(valueLabel, labelLeft);
            Canvas.SetTop(valueLabel, labelTop);
        }

        // Original-Graph bleibt wie beschrieben: Polyline statt geglätteter Kurve.
        FanCurvePolyline.Points = points;
    }

    /// <summary>
    /// Maps a temperature to x using seven equal segments: 0–30 °C fills the first, and each 10 °C
    /// from 30 to 90 fills one more. With width 700 each segment is 100, so 15 °C → 50, 30 °C →
    /// 100, 55 °C → (1 + 2.5) × 100 = 350, and 90 °C or above → 700. Temperatures at or below 0 map
    /// to 0. Both branches give the same x at 30 °C, so the mapping is continuous.
    /// </summary>
    private double GetFanCurvePointX(int temperatureCelsius, double canvasWidth)
    {
        if (canvasWidth <= 0)
            return 0;

        var segmentWidth = canvasWidth / 7.0;

        if (temperatureCelsius <= 0)
            return 0;

        if (temperatureCelsius <= 30)
            return (temperatureCelsius / 30.0) * segmentWidth;

        if (temperatureCelsius >= 90)
            return canvasWidth;

        return (1.0 + ((temperatureCelsius - 30) / 10.0)) * segmentWidth;
    }

    /// <summary>
    /// Canvas y grows downward, so 0% maps to the bottom and 100% to the top; with height 150, 40%
    /// gives 150 − 60 = 90. Values outside 0..100 are not clamped here; RenderFanCurveEditor clamps
    /// the resulting y.
    /// </summary>
    private double GetFanCurvePointY(int fanSpeedPercent, double canvasHeight)
    {
        var percent = fanSpeedPercent / 100.0;
        return canvasHeight - (percent * canvasHeight);
    }

    /// <summary>
    /// Inverse of GetFanCurvePointY. Clamping the mouse y first means dragging above or below the
    /// canvas gives 100 or 0; with height 200, y = 50 gives 1 − 0.25 → 75%.
    /// </summary>
    private int GetFanSpeedFromCanvasY(double mouseY)
    {
        var height = FanCurveCanvas.ActualHeight;

        if (height <= 0)
            return 0;

        var clampedY = Math.Clamp(mouseY, 0, height);

        var percent = 1.0 - (clampedY / height);
        return Math.Clamp((int)Math.Round(percent * 100.0), 0, 100);
    }

    /// <summary>
    /// The point's Tag holds the index assigned in SizeChanged. Capturing the mouse on the ellipse
    /// routes later mouse events to it, and they bubble to the canvas handlers, so the drag
    /// continues after the pointer leaves the dot.
    /// </summary>
    private void FanCurvePoint_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Ellipse ellipse ||
            ellipse.Tag is not int pointIndex)
        {
            return;
        }

        _draggedFanCurvePointIndex = pointIndex;
        ellipse.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Runs only while a point is held (index ≥ 0) and the left button is down; the temperature of
    /// a point never changes, only its speed.
    /// </summary>
    private void FanCurveCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedFanCurvePointIndex < 0 || e.LeftButton != MouseButtonState.Pressed)
            return;

        var mousePosition = e.GetPosition(FanCurveCanvas);

        // Nur Y verändern. Die Kurve darf nach unten immer weiter auf 0 gezogen werden.
        var newSpeed = GetFanSpeedFromCanvasY(mousePosition.Y);

        // Temperatur-Reihenfolge beibehalten, aber Kurve bewusst nicht nach oben begrenzen.
        _fanCurveSpeeds[_draggedFanCurvePointIndex] = newSpeed;

        // Raises every later point to at least its left neighbour. Dragging index 1 of
        // [20,30,40,50] to 45 gives [20,45,45,50].
        for (var i = _draggedFanCurvePointIndex + 1; i < _fanCurveSpeeds.Length; i++)
        {
            if (_fanCurveSpeeds[i] < _fanCurveSpeeds[i - 1])
                _fanCurveSpeeds[i] = _fanCurveSpeeds[i - 1];
        }

        // Lowers every earlier point to at most its right neighbour. Dragging index 2 of
        // [20,45,45,50] to 10 gives [10,10,10,50].
        for (var i = _draggedFanCurvePointIndex - 1; i >= 0; i--)
        {
            if (_fanCurveSpeeds[i] > _fanCurveSpeeds[i + 1])
                _fanCurveSpeeds[i] = _fanCurveSpeeds[i + 1];
        }

        // Clears the last-applied memo so the next UpdateFanCurveControl sends a speed even if the
        // target matches what was sent before.
        _lastAppliedFanCurveSpeed = -1;

        RenderFanCurveEditor();

        // The state is written on every move event during a drag, not only when the button is
        // released.
        SaveCurrentFanControlState();

        if (_fanControlMode == FanControlMode.Curve)
            UpdateFanCurveControl();
    }

    private void FanCurveCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        FinishFanCurvePointDragging();
    }

    /// <summary>
    /// While the button is still held, the captured drag continues after leaving the canvas; only a
    /// release outside ends it here.
    /// </summary>
    private void FanCurveCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            FinishFanCurvePointDragging();
    }

    /// <summary>
    /// −1 is the "no point held" value that MouseMove checks, so it is reset after the capture is
    /// released.
    /// </summary>
    private void FinishFanCurvePointDragging()
    {
        if (_draggedFanCurvePointIndex < 0)
            return;

        var ellipse = _fanCurvePointElements[_draggedFanCurvePointIndex];

        if (ellipse.IsMouseCaptured)
            ellipse.ReleaseMouseCapture();

        _draggedFanCurvePointIndex = -1;
    }

    /// <summary>
    /// Creates eight grid lines for 0, 30, …, 90 °C but only seven labels, because 0 °C has none.
    /// RenderFanCurveTemperatureAxis indexes lines and labels by position in its own arrays, so
    /// those arrays must keep this order. The early return prevents duplicate elements.
    /// SetResourceReference makes the brushes follow later resource changes.
    /// </summary>
    private void InitializeFanCurveTemperatureAxis()
    {
        if (_fanCurveVerticalGridLines.Count > 0 ||
            _fanCurveTemperatureLabels.Count > 0)
        {
            return;
        }

        var labels = new[] { 0, 30, 40, 50, 60, 70, 80, 90 };

        foreach (var label in labels)
        {
            var verticalGridLine = new Line
            {
                StrokeThickness = 1,
                IsHitTestVisible = false
            };

            verticalGridLine.SetResourceReference(Line.StrokeProperty, "HdtGraphGridBrush");

            _fanCurveVerticalGridLines.Add(verticalGridLine);
            FanCurveVerticalGridCanvas.Children.Add(verticalGridLine);

            if (label == 0)
                continue;

            var textBlock = new TextBlock
            {
                Text = $"{label}°C",
                FontSize = 9,
                IsHitTestVisible = false
            };

            textBlock.SetResourceReference(TextBlock.ForegroundProperty, "HdtMutedTextBrush");

            _fanCurveTemperatureLabels.Add(textBlock);
            FanCurveTemperatureAxisCanvas.Children.Add(textBlock);
        }
    }

    /// <summary>
    /// Builds the curve editor once the canvas has a size: one draggable point and one value label
    /// per curve entry (the point's Tag is its index), then the temperature axis. Every size change
    /// lays them out again.
    /// </summary>
    private void FanCurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The elements are built only once, on the first size change. Labels are added after their
        // dot so they draw above it, and they are not hit-testable, so clicks reach the dots.
        if (!_fanCurveEditorInitialized)
        {
            for (var i = 0; i < _fanCurveTemperatures.Length; i++)
            {
                var ellipse = new Ellipse { Width = 10, Height = 10, StrokeThickness = 1, Tag = i, Cursor = Cursors.SizeNS };
                ellipse.MouseLeftButtonDown += FanCurvePoint_MouseLeftButtonDown;
                var valueLabel = new TextBlock { FontSize = 9, IsHitTestVisible = false };
                valueLabel.SetResourceReference(TextBlock.ForegroundProperty, "HdtMutedTextBrush");

                _fanCurvePointElements.Add(ellipse);
                _fanCurveValueLabels.Add(valueLabel);
                FanCurveCanvas.Children.Add(ellipse);
                FanCurveCanvas.Children.Add(valueLabel);
            }

            InitializeFanCurveTemperatureAxis();
            _fanCurveEditorInitialized = true;
            // The new ellipses have no fill or stroke until this call assigns the brushes for the
            // current mode.
            UpdateFanControlModeVisuals();
        }

        RenderFanCurveEditor();
        RenderFanCurveTemperatureAxis();
    }

    /// <summary>
    /// Copies persisted fan state into the controls. Speeds are clamped to 0..100, and saved curve
    /// speeds are used only if their count matches the editor's points; otherwise the current curve
    /// is kept.
    /// </summary>
    private void LoadSavedFanControlStateToUi()
    {
        var safeManualSpeed = Math.Clamp(_fanControlState.ManualSpeedPercent, 0, 100);

        FanSpeedSlider.Value = safeManualSpeed;

        FanSpeedInputTextBox.Text = safeManualSpeed.ToString();

        if (_fanControlState.CurveSpeeds != null &&
            _fanControlState.CurveSpeeds.Length == _fanCurveSpeeds.Length)
        {
            for (var i = 0; i < _fanCurveSpeeds.Length; i++)
            {
                _fanCurveSpeeds[i] = Math.Clamp(
                    _fanControlState.CurveSpeeds[i],
                    0,
                    100);
            }
        }

        // Setting IsChecked below raises the checkbox change handlers; this flag makes
        // FanCurveCheckBox_Changed return at once, so loading neither applies a speed nor saves.
        _updatingFanControlMode = true;

        switch (_fanControlState.Mode)
        {
            case "Curve":
                _fanControlMode = FanControlMode.Curve;

                FanAutoCheckBox.IsChecked = false;
                FanCurveCheckBox.IsChecked = true;

                FanSpeedValueText.Text = $"{safeManualSpeed}%";
                break;

            case "Manual":
                _fanControlMode = FanControlMode.Manual;

                FanAutoCheckBox.IsChecked = false;
                FanCurveCheckBox.IsChecked = false;

                FanSpeedValueText.Text = $"{safeManualSpeed}%";
                break;

            // Any other Mode string, including null, is treated as Auto.
            default:
                _fanControlMode = FanControlMode.Auto;

                FanAutoCheckBox.IsChecked = true;
                FanCurveCheckBox.IsChecked = false;

                FanSpeedValueText.Text = "Auto";
                break;
        }

        _updatingFanControlMode = false;

        // Cleared so the next UpdateFanCurveControl applies the loaded curve instead of skipping
        // it.
        _lastAppliedFanCurveSpeed = -1;

        RenderFanCurveEditor();
        UpdateFanControlModeVisuals();
    }

    /// <summary>
    /// Puts the GPU fans into the mode the window holds: Auto hands them back to the driver, Manual
    /// applies the slider speed, and Curve applies the speed for the current temperature.
    /// </summary>
    private void RestoreSavedFanControlMode()
    {
        switch (_fanControlMode)
        {
            case FanControlMode.Manual:
                ApplyManualFanSpeed();
                break;

            case FanControlMode.Curve:
                _lastAppliedFanCurveSpeed = -1;
                UpdateFanCurveControl();
                break;

            default:
                // On Nvidia the fans are handed back only when a fan count is known or can be read
                // now; errors from either call are discarded.
                if (_activeOverclockGpuVendor == OverclockGpuVendor.Nvidia &&
                    _nvidiaGpuControl != null &&
                    (_nvidiaGpuControl.FanCount > 0 || _nvidiaGpuControl.TryGetFanCount(out _, out _)))
                {
                    _nvidiaGpuControl.TryRestoreAllFansAuto(out _);
                }
                else if (_activeOverclockGpuVendor == OverclockGpuVendor.Amd &&
                         _amdGpuControl != null &&
                         _amdGpuControl.SupportsFanTuning)
                {
                    _amdGpuControl.TryRestoreDefaultFanControl(out _);
                }
                break;
        }
    }

    /// <summary>
    /// Lines span the full canvas height at the same x mapping the points use, so a point at 50 °C
    /// sits on the 50 °C line. With width 700, the 50 °C label is centred on x = 300, and the 90 °C
    /// label is right-aligned to the edge instead of centred.
    /// </summary>
    private void RenderFanCurveTemperatureAxis()
    {
        if (FanCurveCanvas.ActualWidth <= 0 ||
            FanCurveCanvas.ActualHeight <= 0 ||
            FanCurveTemperatureAxisCanvas.ActualWidth <= 0)
        {
            return;
        }

        var temperatures = new[] { 0, 30, 40, 50, 60, 70, 80, 90 };

        var width = FanCurveCanvas.ActualWidth;
        var height = FanCurveCanvas.ActualHeight;

        // Gleiche vertikale X-Achsen wie im Original-Graph:
        // 0, 30, 40, 50, 60, 70, 80, 90 °C
        for (var i = 0; i < temperatures.Length; i++)
        {
            var x = GetFanCurvePointX(temperatures[i], width);

            var verticalGridLine = _fanCurveVerticalGridLines[i];
            verticalGridLine.X1 = x;
            verticalGridLine.X2 = x;
            verticalGridLine.Y1 = 0;
            verticalGridLine.Y2 = height;
        }

        var labelTemperatures = new[] { 30, 40, 50, 60, 70, 80, 90 };

        for (var i = 0; i < labelTemperatures.Length; i++)
        {
            var temperature = labelTemperatures[i];
            var label = _fanCurveTemperatureLabels[i];

            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            var x = GetFanCurvePointX(temperature, width) -
                    label.DesiredSize.Width / 2.0;

            // 90°C am rechten Rand ausrichten, wie im Original-Graph.
            if (temperature == 90)
                x = width - label.DesiredSize.Width;

            // Math.Max keeps a label from starting left of the axis canvas.
            Canvas.SetLeft(label, Math.Max(0, x));
            Canvas.SetTop(label, 0);
        }
    }

    /// <summary>
    /// Returns while any of the controls it uses is still null, and during programmatic checkbox
    /// changes flagged by _updatingFanControlMode.
    /// </summary>
    private void FanCurveCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (FanAutoCheckBox == null ||
            FanSpeedSlider == null ||
            FanSpeedValueText == null)
        {
            return;
        }

        if (_updatingFanControlMode)
            return;

        // Checking Curve unchecks Auto under the flag, so that change does not re-enter this
        // handler's mode logic. No speed is sent here: clearing _lastAppliedFanCurveSpeed makes
        // the next UpdateFanCurveControl call apply the curve.
        if (FanCurveCheckBox.IsChecked == true)
        {
            _updatingFanControlMode = true;
            FanAutoCheckBox.IsChecked = false;
            _updatingFanControlMode = false;

            _fanControlMode = FanControlMode.Curve;

            // Kein manuelles "Apply Manual Speed" beim Umschalten.
            _lastAppliedFanCurveSpeed = -1;
        }
        else if (FanAutoCheckBox.IsChecked == true)
        {
            _fanControlMode = FanControlMode.Auto;
        }
        else
        {
            // With neither box checked the mode becomes Manual, and the slider value is shown,
            // copied to the input box and sent to the GPU at once.
            _fanControlMode = FanControlMode.Manual;
            FanSpeedSlider.IsEnabled = true;

            // Beim manuellen Modus den aktuellen Slider-Wert sofort anwenden.
            FanSpeedValueText.Text = $"{(int)Math.Round(FanSpeedSlider.Value)}%";

            if (FanSpeedInputTextBox != null)
                FanSpeedInputTextBox.Text = ((int)Math.Round(FanSpeedSlider.Value)).ToString();

            ApplyManualFanSpeed();
        }

        // The value text shows "Auto" or the rounded slider value; then visuals and saved state
        // follow the new mode.
        FanSpeedSlider.IsEnabled = true;

        if (_fanControlMode == FanControlMode.Auto)
            FanSpeedValueText.Text = "Auto";
        else
            FanSpeedValueText.Text = $"{(int)Math.Round(FanSpeedSlider.Value)}%";

        UpdateFanControlModeVisuals();
        SaveCurrentFanControlState();
    }

    /// <summary>
    /// Preview runs before the slider handles the click, so the mode is already Manual when the
    /// value changes. Nothing is applied or saved here.
    /// </summary>
    private void FanSpeedSlider_PreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // Falls Auto oder Curve aktiv ist, sofort wieder in den Manual-Modus wechseln,
        // damit der Slider sofort reagiert.
        if (_fanControlMode == FanControlMode.Manual)
            return;

        _updatingFanControlMode = true;
        FanAutoCheckBox.IsChecked = false;
        FanCurveCheckBox.IsChecked = false;
        _updatingFanControlMode = false;

        _fanControlMode = FanControlMode.Manual;
        FanSpeedSlider.IsEnabled = true;

        FanSpeedValueText.Text =
            $"{(int)Math.Round(FanSpeedSlider.Value)}%";

        UpdateFanControlModeVisuals();
    }

    /// <summary>
    /// Switches resource brushes by mode: in Curve mode the graph border and dots use the red brush
    /// and the canvas is fully opaque; otherwise the editor is dimmed to 65%.
    /// </summary>
    private void UpdateFanControlModeVisuals()
    {
        var autoMode = _fanControlMode == FanControlMode.Auto;
        var manualMode = _fanControlMode == FanControlMode.Manual;
        var curveMode = _fanControlMode == FanControlMode.Curve;

        FanCurveModeText.SetResourceReference(
            TextBlock.ForegroundProperty,
            curveMode ? "HdtValueTextBrush" : "HdtMutedTextBrush");

        // Rote Border nur wenn Curve aktiv ist.
        FanCurveGraphBorder.SetResourceReference(
            Border.BorderBrushProperty,
            curveMode ? "HdtRedBrush" : "HdtSoftBorderBrush");

        FanSpeedValueText.SetResourceReference(
            TextBlock.ForegroundProperty,
            autoMode || manualMode ? "HdtValueTextBrush" : "HdtMutedTextBrush");

        foreach (var ellipse in _fanCurvePointElements)
        {
            var element = (FrameworkElement)ellipse;
            element.SetResourceReference(
                Shape.FillProperty,
                curveMode ? "HdtRedBrush" : "HdtTextBrush");

            element.SetResourceReference(
                Shape.StrokeProperty,
                curveMode ? "HdtTextBrush" : "HdtMutedTextBrush");
        }

        FanCurveCanvas.Opacity = curveMode ? 1.0 : 0.65;
    }

    /// <summary>
    /// Applies the curve speed for the current GPU temperature. Outside Curve mode it only clears
    /// the memo. Negative temperatures are skipped, and NaN needs its own check because NaN &lt; 0
    /// is false.
    /// </summary>
    private void UpdateFanCurveControl()
    {
        if (_fanControlMode != FanControlMode.Curve)
        {
            _lastAppliedFanCurveSpeed = -1;
            return;
        }

        if (gpuCoreTempValue < 0 || double.IsNaN(gpuCoreTempValue))
            return;

        var targetFanSpeed = GetFanCurveSpeedForTemperature(gpuCoreTempValue);

        // The memo below skips the vendor calls while the target stays the same, so the hardware
        // is written only when the computed speed changes.
        targetFanSpeed = Math.Clamp(targetFanSpeed, 0, 100);

        // Einmalig anwenden, solange sich der Zielwert nicht ändert.
        if (targetFanSpeed == _lastAppliedFanCurveSpeed)
            return;

        // Failures return before the memo is updated, so the next call retries. On Nvidia the loop
        // stops at the first failing fan; earlier fans keep the new speed, and the whole loop runs
        // again on retry. Errors here are not shown to the user.
        switch (_activeOverclockGpuVendor)
        {
            case OverclockGpuVendor.Nvidia:
            {
                if (_nvidiaGpuControl == null)
                    return;

                if (_nvidiaGpuControl.FanCount == 0 &&
                    !_nvidiaGpuControl.TryGetFanCount(out _, out _))
                {
                    return;
                }

                for (uint i = 0; i < _nvidiaGpuControl.FanCount; i++)
                {
                    if (!_nvidiaGpuControl.TrySetFanSpeedRuntime(
                            i,
                            (uint)targetFanSpeed,
                            out _))
                    {
                        return;
                    }
                }

                break;
            }

            case OverclockGpuVendor.Amd:
            {
                if (_amdGpuControl == null || !_amdGpuControl.SupportsFanTuning)
                    return;

                if (!_amdGpuControl.TrySetFanSpeedPercent(
                        targetFanSpeed,
                        out _))
                {
                    return;
                }

                break;
            }

            default:
                return;
        }

        // Recorded only after every vendor call succeeded.
        _lastAppliedFanCurveSpeed = targetFanSpeed;
    }

    /// <summary>
    /// Deletes all stored CPU and GPU scores only if the confirmation dialog reports Confirmed,
    /// then rebuilds both panels.
    /// </summary>
    private void ClearAllBenchmarkScoresButton_Click(object sender, RoutedEventArgs e)
    {
        var confirmDialog = new ThemedMessageDialog(
            "Clear Benchmark Scores",
            "This will permanently delete all CPU and GPU benchmark scores.\n\nDo you want to continue?",
            "CLEAR",
            true)
        {
            Owner = this
        };

        confirmDialog.ShowDialog();

        if (!confirmDialog.Confirmed)
            return;

        CpuBenchmarkService.ClearResults();
        GpuBenchmarkService.ClearResults();

        RefreshCpuBenchmarkPanel();
        RefreshGpuBenchmarkPanel();
    }

    /// <summary>
    /// Sends the rounded slider value (0..100) to every fan. Returns false when not in Manual mode,
    /// when no supported controller exists, or when a call fails; failures from the controller
    /// calls are reported through ShowOverclockError. The value text is updated only after success.
    /// </summary>
    private bool ApplyManualFanSpeed()
    {
        if (_fanControlMode != FanControlMode.Manual)
            return false;

        var targetFanSpeed = Math.Clamp(
            (int)Math.Round(FanSpeedSlider.Value),
            0,
            100);

        switch (_activeOverclockGpuVendor)
        {
            case OverclockGpuVendor.Nvidia:
            {
                if (_nvidiaGpuControl == null)
                    return false;

                // A FanCount of zero is treated as not yet read, so the count is fetched before
                // the loop uses it.
                if (_nvidiaGpuControl.FanCount == 0 &&
                    !_nvidiaGpuControl.TryGetFanCount(out _, out var fanCountError))
                {
                    ShowOverclockError("Failed to read the number of GPU fans.", fanCountError);
                    return false;
                }

                for (uint i = 0; i < _nvidiaGpuControl.FanCount; i++)
                {
                    if (!_nvidiaGpuControl.TrySetFanSpeed(
                            i,
                            (uint)targetFanSpeed,
                            out var speedError))
                    {
                        ShowOverclockError(
                            $"Failed to apply the speed for GPU fan {i}.",
                            speedError);
                        return false;
                    }
                }
                break;
            }

            case OverclockGpuVendor.Amd:
            {
                if (_amdGpuControl == null || !_amdGpuControl.SupportsFanTuning)
                    return false;

                if (!_amdGpuControl.TrySetFanSpeedPercent(
                        targetFanSpeed,
                        out var speedError))
                {
                    ShowOverclockError(
                        "Failed to apply the GPU fan speed.",
                        speedError);
                    return false;
                }
                break;
            }

            default:
                return false;
        }

        FanSpeedValueText.Text = $"{targetFanSpeed}%";
        return true;
    }

    /// <summary>
    /// On Enter, unparsable text is replaced by the slider's rounded value; a parsed value is
    /// clamped to the slider's Minimum..Maximum, pushed to the slider and written back rounded.
    /// TryParse uses the current culture's number format.
    /// </summary>
    private void CoreClockInputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (!double.TryParse(CoreClockInputTextBox.Text, out var value))
        {
            CoreClockInputTextBox.Text = ((int)Math.Round(CoreClockSlider.Value)).ToString();
            e.Handled = true;
            return;
        }

        var safeValue = Math.Clamp(value, CoreClockSlider.Minimum, CoreClockSlider.Maximum);

        CoreClockSlider.Value = safeValue;
        CoreClockInputTextBox.Text = ((int)Math.Round(safeValue)).ToString();

        // Fokus entfernen, damit keine Text-Markierung sichtbar bleibt.
        Keyboard.ClearFocus();

        e.Handled = true;
    }

    /// <summary>
    /// Parsable text wins over the slider after clamping to its range; otherwise the slider value
    /// is kept. Both controls are synced, but the slider keeps the unrounded value: text "12.6" on
    /// a 0..100 slider sets the slider to 12.6, rewrites the text as "13" and returns 13.
    /// </summary>
    private int GetValueFromInputOrSlider(TextBox inputTextBox, Slider slider)
    {
        var value = slider.Value;

        if (double.TryParse(inputTextBox.Text, out var inputValue))
            value = Math.Clamp(inputValue, slider.Minimum, slider.Maximum);

        slider.Value = value;

        var roundedValue = (int)Math.Round(value);
        inputTextBox.Text = roundedValue.ToString();

        return roundedValue;
    }

    /// <summary>
    /// Same Enter handling as the core clock box, applied to the memory clock input and slider.
    /// </summary>
    private void MemoryClockInputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (!double.TryParse(MemoryClockInputTextBox.Text, out var value))
        {
            MemoryClockInputTextBox.Text = ((int)Math.Round(MemoryClockSlider.Value)).ToString();
            e.Handled = true;
            return;
        }

        var safeValue = Math.Clamp(
            value,
            MemoryClockSlider.Minimum,
            MemoryClockSlider.Maximum);

        MemoryClockSlider.Value = safeValue;
        MemoryClockInputTextBox.Text = ((int)Math.Round(safeValue)).ToString();

        Keyboard.ClearFocus();

        e.Handled = true;
    }

    /// <summary>
    /// Same Enter handling for voltage; the value is rounded to a whole number in whatever unit the
    /// slider uses.
    /// </summary>
    private void VoltageInputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (!double.TryParse(VoltageInputTextBox.Text, out var value))
        {
            VoltageInputTextBox.Text = ((int)Math.Round(VoltageSlider.Value)).ToString();
            e.Handled = true;
            return;
        }

        var safeValue = Math.Clamp(
            value,
            VoltageSlider.Minimum,
            VoltageSlider.Maximum);

        VoltageSlider.Value = safeValue;
        VoltageInputTextBox.Text = ((int)Math.Round(safeValue)).ToString();

        Keyboard.ClearFocus();

        e.Handled = true;
    }

    /// <summary>
    /// Same Enter handling for the power limit input and slider.
    /// </summary>
    private void PowerLimitInputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (!double.TryParse(PowerLimitInputTextBox.Text, out var value))
        {
            PowerLimitInputTextBox.Text = ((int)Math.Round(PowerLimitSlider.Value)).ToString();
            e.Handled = true;
            return;
        }

        var safeValue = Math.Clamp(
            value,
            PowerLimitSlider.Minimum,
            PowerLimitSlider.Maximum);

        PowerLimitSlider.Value = safeValue;
        PowerLimitInputTextBox.Text = ((int)Math.Round(safeValue)).ToString();

        Keyboard.ClearFocus();

        e.Handled = true;
    }

    /// <summary>
    /// Typing a fan speed forces Manual mode. The value is clamped to 0..100 rather than to the
    /// slider's range, so "150" becomes 100; unparsable text reverts to the slider value.
    /// </summary>
    private void FanSpeedInputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (!double.TryParse(FanSpeedInputTextBox.Text, out var value))
        {
            FanSpeedInputTextBox.Text = ((int)Math.Round(FanSpeedSlider.Value)).ToString();
            e.Handled = true;
            return;
        }

        var safeValue = Math.Clamp((int)Math.Round(value), 0, 100);

        _updatingFanControlMode = true;
        FanAutoCheckBox.IsChecked = false;
        FanCurveCheckBox.IsChecked = false;
        _updatingFanControlMode = false;

        _fanControlMode = FanControlMode.Manual;
        FanSpeedSlider.IsEnabled = true;

        FanSpeedSlider.Value = safeValue;
        FanSpeedInputTextBox.Text = safeValue.ToString();

        FanSpeedValueText.Text = $"{safeValue}%";

        UpdateFanControlModeVisuals();

        // The speed is sent and then saved; the save runs even if applying it failed.
        ApplyManualFanSpeed();
        SaveCurrentFanControlState();

        Keyboard.ClearFocus();
        e.Handled = true;
    }

    /// <summary>
    /// Writes the mode as the same strings LoadSavedFanControlStateToUi reads back. The curve is
    /// cloned so later drags do not change the saved array before the next save.
    /// </summary>
    private void SaveCurrentFanControlState()
    {
        _fanControlState.Mode = _fanControlMode switch
        {
            FanControlMode.Auto => "Auto",
            FanControlMode.Manual => "Manual",
            FanControlMode.Curve => "Curve",
            _ => "Auto"
        };

        _fanControlState.ManualSpeedPercent = Math.Clamp(
            (int)Math.Round(FanSpeedSlider.Value),
            0,
            100);

        _fanControlState.CurveSpeeds = (int[])_fanCurveSpeeds.Clone();

        _fanControlState.Save();
    }

    /// <summary>
    /// Uses the "Processor" info entry as the CPU name, falling back to "Unknown CPU" when it is
    /// missing or blank. A null result from Run leaves the score display unchanged.
    /// </summary>
    private void StartCpuBenchmarkButton_Click(object sender, RoutedEventArgs e)
    {
        var cpuName = "Unknown CPU";

        if (infoValues.TryGetValue("Processor", out var cpuInfo))
        {
            var value = cpuInfo.valueText.Text;

            if (!string.IsNullOrWhiteSpace(value))
                cpuName = value;
        }

        var result = CpuBenchmarkService.Run(this, cpuName, maxCpuClock, GetPackageTemperature);

        if (result == null)
            return;

        CpuScoreText.Text = result.Score.ToString("N0");
        RefreshCpuBenchmarkPanel();
    }

    /// <summary>
    /// Lists the five newest stored results by Date. CpuScoreText shows the newest score, not the
    /// highest, and "-" when no results exist.
    /// </summary>
    private void RefreshCpuBenchmarkPanel()
    {
        LastCpuScoresPanel.Children.Clear();

        var results = CpuBenchmarkService
            .LoadResults()
            .OrderByDescending(x => x.Date)
            .Take(5)
            .ToList();

        if (results.Count == 0)
        {
            CpuScoreText.Text = "-";
            return;
        }

        CpuScoreText.Text = results[0].Score.ToString("N0");

        foreach (var result in results)
        {
            var scoreText = new TextBlock
            {
                Text = $"{result.Date:dd.MM.yyyy HH:mm}   {result.Score:N0}",
                Foreground = (Brush)FindResource("HdtMutedTextBrush"),
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 2)
            };

            LastCpuScoresPanel.Children.Add(scoreText);
        }
    }

    /// <summary>
    /// Opens the full score list as a modal dialog and rebuilds the panel once it closes.
    /// </summary>
    private void AllCpuScores_Click(object sender, RoutedEventArgs e)
    {
        var window = new CpuScoresWindow(CpuBenchmarkService.LoadResults())
        {
            Owner = this
        };
        
        window.ShowDialog();
        RefreshCpuBenchmarkPanel();
    }
}
