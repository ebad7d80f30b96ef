/*
 * Builds one fan channel per motherboard (non-GPU) fan-control sensor and restores each channel's
 * saved settings. Initialization refreshes all fan hardware, pairs each control with a fan sensor,
 * and adds a card to the panel. It then applies the stored curve, manual speed, temperature source
 * and mode, and starts a timer. Saved state is applied after each card is created, so the
 * channel's controls exist before values are pushed into them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using D3DCompiler = Vortice.D3DCompiler.Compiler;
using WF = System.Windows.Forms;

namespace CpuTool;

public partial class MainWindow : Window
{
    private void ApplySavedBoardFanState(BoardFanChannel ch)
    {
        // Channels without a saved entry under their key keep whatever the card set up.
        if (!_savedBoardFanStates.TryGetValue(BoardFanStateKey(ch), out var saved)) return;

        // The flag is raised while saved values are written into the controls, and the finally
        // block clears it even if a step throws.
        _loadingBoardFanState = true;
        try
        {
            // A stored curve is used only if it has exactly seven points. Each point is clamped,
            // so a saved 120 becomes 100.
            if (saved.CurveSpeeds is { Length: 7 })
            {
                for (int i = 0; i < 7; i++)
                    ch.Speeds[i] = Math.Clamp(saved.CurveSpeeds[i], 0, 100);
            }

            // Only case fans restore a temperature source, and only when the stored key is not
            // blank. Other channels keep their default source.
            if (BoardFanKind(ch.Control.Name) == "CASE FAN" && !string.IsNullOrWhiteSpace(saved.TemperatureSourceKey))
            {
                ch.TemperatureSourceKey = saved.TemperatureSourceKey;
                RefreshBoardFanTemperatureSources(ch);
            }

            // The manual value is written to the slider and text box in every mode, so switching
            // to Manual later shows the saved value.
            int manual = Math.Clamp(saved.ManualSpeedPercent, 0, 100);
            ch.Slider.Value = manual;
            ch.ManualInput.Text = manual.ToString(CultureInfo.InvariantCulture);

            // Any mode other than "Curve" or "Manual", including null, falls through to Auto.
            switch (saved.Mode)
            {
                case "Curve":
                    ch.Auto.IsChecked = false;
                    ch.Curve.IsChecked = true;
                    ch.Slider.IsEnabled = false;
                    ch.ManualInput.IsEnabled = false;
                    ch.Canvas.IsEnabled = true;
                    ch.HeaderModeText.Text = "Curve";
                    ApplyBoardFanCurve(ch);
                    break;
                case "Manual":
                    ch.Curve.IsChecked = false;
                    ch.Auto.IsChecked = false;
                    ch.Slider.IsEnabled = true;
                    ch.ManualInput.IsEnabled = true;
                    ch.HeaderModeText.Text = "Manual";
                    ch.SpeedText.Text = $"{manual}%";
                    // Failures from the hardware call are swallowed, so one fan cannot stop the
                    // restore.
                    try { ch.Control.Control?.SetSoftware(manual); } catch { }
                    break;
                default:
                    ch.Curve.IsChecked = false;
                    ch.Auto.IsChecked = true;
                    ch.Slider.IsEnabled = false;
                    ch.ManualInput.IsEnabled = false;
                    ch.Canvas.IsEnabled = false;
                    ch.HeaderModeText.Text = "Auto";
                    ch.SpeedText.Text = "Auto";
                    try { ch.Control.Control?.SetDefault(); } catch { }
                    break;
            }
        }
        finally
        {
            _loadingBoardFanState = false;
        }
    }

    private void InitializeBoardFanControl()
    {
        // The flag is set before any work, so a later call returns at once.
        if (_boardFansInitialized || BoardFanChannelsPanel is null) return;
        _boardFansInitialized = true;

        BoardFanChannelsPanel.Children.Clear();
        LoadBoardFanStates();
        // Hardware is updated first so that the sensor lists read below are populated.
        foreach (var hardware in AllFanHardware()) hardware.Update();

        var boardFanHardware = AllFanHardware().Where(h => !IsGpuHardware(h));

        foreach (var hardware in boardFanHardware)
        {
            var fanSensorsRaw = hardware.Sensors
                .Where(s => s.SensorType == SensorType.Fan)
                .ToList();

            var controlsRaw = hardware.Sensors
                .Where(s => s.SensorType == SensorType.Control && s.Control is not null)
                .ToList();

            var fanSensorsUsed = new HashSet<ISensor>();
            // CPU fans sort first, pumps second and all others last. Ties are broken by sensor
            // index.
            foreach (var control in controlsRaw
                .OrderBy(c => BoardFanKind(c.Name) == "CPU FAN" ? 0 : BoardFanKind(c.Name) == "PUMP" ? 1 : 2)
                .ThenBy(c => c.Index)
                .ToList())
            {
                // A matched fan sensor joins the used set that later matches receive.
                var fan = MatchFanSensor(control, fanSensorsRaw, fanSensorsUsed);
                if (fan is not null)
                    fanSensorsUsed.Add(fan);

                var channel = new BoardFanChannel
                {
                    Hardware = hardware,
                    Fan = fan,
                    Control = control,
                    TemperatureSourceKey = "CPU",
                };
                _boardFanChannels.Add(channel);
                BoardFanChannelsPanel.Children.Add(CreateBoardFanCard(channel));
                ApplySavedBoardFanState(channel);
            }
        }

        _boardFanTimer.Tick += BoardFanTimer_Tick;
        _boardFanTimer.Start();
        // One tick runs immediately so readings appear without waiting a full timer interval.
        BoardFanTimer_Tick(null, EventArgs.Empty);
    }

    /// <summary>
    /// The property is bound to a resource key, so it follows later changes to that resource.
    /// </summary>
    private static void DynamicResource(FrameworkElement e, DependencyProperty p, string key) =>
        e.SetResourceReference(p, key);
}
