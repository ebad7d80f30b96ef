/*
 * Runs the stress-test panel: its handlers stop a CPU stress run and show the result dialog, reset
 * the elapsed timer, and open a modal GPU stress window set up from the panel's combo boxes. That
 * window gets two callbacks that build name-to-value dictionaries from the current GPU and CPU
 * readings. The stop handler shares state with code that starts a run: cpuStressEngine,
 * cpuStressDurationCts, stressTimer and stressStopwatch. Alongside these, fixed buttons map a
 * percentage to window opacity, a helper tests whether hardware is an AMD CPU, and a factory
 * builds 16x16 vector icons for section headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Text.Json;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Security.Principal;
using System.Timers;
using LibreHardwareMonitor.Hardware;
using CpuTool.Tools.GpuStress;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        #region Start AMD CPU Stress Tool

        /// <summary>
        /// Ends a CPU stress run early and reports how long it ran.
        /// </summary>
        private void StopStressButton_Click(object sender, RoutedEventArgs e)
        {
            // When the engine is idle the handler returns at once, so a click with no run active
            // cancels nothing and opens no result dialog.
            if (!cpuStressEngine.IsRunning)
                return;

            // Cancels the duration token before the engine stops, then disposes it and sets the
            // field to null, so a later ?. check on the field skips the disposed source.
            cpuStressDurationCts?.Cancel();
            cpuStressDurationCts?.Dispose();
            cpuStressDurationCts = null;

            cpuStressEngine.Stop();
            // The timer and stopwatch stop after the engine, so the Elapsed value passed to the
            // dialog is frozen at the moment the run ended.
            stressTimer.Stop();
            stressStopwatch.Stop();

            // The dialog gets the extreme flag and the frozen elapsed time; Owner = this keeps it
            // above the main window.
            var resultWindow = new CpuStressResultDialog(
                true,
                cpuStressIsExtreme,
                stressStopwatch.Elapsed
            )
            {
                Owner = this
            };

            // ShowDialog blocks this handler until the user closes the result window.
            resultWindow.ShowDialog();
        }

        /// <summary>
        /// Zeroes the stopwatch and keeps its running state: Reset also stops it, so it is
        /// restarted only if it was running before; otherwise it stays stopped at zero.
        /// </summary>
        private void ResetStressTimerButton_Click(object? sender, RoutedEventArgs e)
        {
            bool wasRunning = stressStopwatch.IsRunning;
            stressStopwatch.Reset();
            // The label is set to zero here, so it does not keep showing the old time after the
            // reset.
            StressTimerText.Text = "00:00:00";

            if (wasRunning)
                stressStopwatch.Start();
        }

        /// <summary>
        /// Opens a modal GPU stress window using the duration, level and fullscreen choices
        /// currently set in the panel.
        /// </summary>
        private void GpuStressButton_Click(object sender, RoutedEventArgs e)
        {
            int durationSeconds = GetStressDurationSecondsFromPanel();

            // Falls back to "Medium" when nothing is selected or the item has no content.
            string gpuStressLevelText =
                (GpuStressLevelBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "Medium";

            // "Light" maps to Low and "Extreme" to Extreme; every other label, including "Medium",
            // maps to Medium.
            GpuStressLevel gpuStressLevel = gpuStressLevelText switch
            {
                "Light" => GpuStressLevel.Low,
                "Extreme" => GpuStressLevel.Extreme,
                _ => GpuStressLevel.Medium
            };

            bool fullscreen =
                GpuStressFullscreenCheckBox.IsChecked == true;

            // The size is fixed at 1920x1080. The sensor methods are passed as delegates rather
            // than values, so the window gets fresh readings each time it calls them.
            var gpuStressWindow = new GpuStressWindow(
                1920,
                1080,
                gpuStressLevel,
                fullscreen,
                durationSeconds,
                GetGpuStressSensorsForTest,
                GetCpuStressSensorsForTest
            )
            {
                Owner = this
            };

            gpuStressWindow.ShowDialog();
        }

        /// <summary>
        /// Turns the duration label into seconds, for example "10 minutes" gives 600. An empty
        /// selection or an unknown label gives 300, the same as "5 minutes".
        /// </summary>
        private int GetStressDurationSecondsFromPanel()
        {
            string selected =
                (StressDurationBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "5 minutes";

            return selected switch
            {
                "1 minute" => 60,
                "5 minutes" => 300,
                "10 minutes" => 600,
                "30 minutes" => 1800,
                "60 minutes" => 3600,
                _ => 300
            };
        }

        /// <summary>
        /// Builds a dictionary of current GPU readings. A value is added only when it is above
        /// zero, so a reading that is missing or zero is left out as a key instead of being stored
        /// as 0.
        /// </summary>
        private Dictionary<string, double> GetGpuStressSensorsForTest()
        {
            var sensors = new Dictionary<string, double>();

            if (gpuLoadValue > 0)
                sensors["GPU Load"] = gpuLoadValue;

            // The temperature and clock fields are strings, so they are parsed first. The load and
            // power fields are compared as numbers directly.
            double gpuCoreTempValue = ParseValue(gpuCoreTemp);
            if (gpuCoreTempValue > 0)
                sensors["GPU Core Temp"] = gpuCoreTempValue;

            double gpuMemTempValue = ParseValue(gpuMemTemp);
            if (gpuMemTempValue > 0)
                sensors["GPU Memory Temp"] = gpuMemTempValue;

            double gpuHotSpotTempValue = ParseValue(gpuHotSpotTemp);
            if (gpuHotSpotTempValue > 0)
                sensors["GPU Hot Spot"] = gpuHotSpotTempValue;

            if (gpuPowerValue > 0)
                sensors["GPU Power"] = gpuPowerValue;

            double gpuCoreClockValue = ParseValue(gpuCoreClock);
            if (gpuCoreClockValue > 0)
                sensors["GPU Core Clock"] = gpuCoreClockValue;

            double gpuMemClockValue = ParseValue(gpuMemClock);
            if (gpuMemClockValue > 0)
                sensors["GPU Memory Clock"] = gpuMemClockValue;

            // The fan is the one entry added without a positive check, so "GPU Fan" is always
            // present, even with a value of 0.
            sensors["GPU Fan"] = ParseValue(gpuFanRpm);

            return sensors;
        }

        /// <summary>
        /// Builds a dictionary of the CPU overlay readings. Each of the five is added only when it
        /// is above zero, so the result can be empty if no readings are available.
        /// </summary>
        private Dictionary<string, double> GetCpuStressSensorsForTest()
        {
            var sensors = new Dictionary<string, double>();

            if (OverlayCpuLoadValue > 0)
                sensors["CPU Load"] = OverlayCpuLoadValue;

            if (OverlayCpuTempValue > 0)
                sensors["CPU Temp"] = OverlayCpuTempValue;

            if (OverlayCpuPowerValue > 0)
                sensors["CPU Power"] = OverlayCpuPowerValue;

            if (OverlayCpuClockValue > 0)
                sensors["CPU Clock"] = OverlayCpuClockValue;

            if (OverlayCpuFanValue > 0)
                sensors["CPU Fan"] = OverlayCpuFanValue;

            return sensors;
        }

        #endregion End AMD CPU Stress Tool

        #region Start Transparency Slider

        // ============================================================
        // СЛАЙДЕР ПРОЗОРОСТІ КОНТЕЙНЕРА
        // 0% = максимально непрозорий, 100% = мінімально непрозорий (максимально прозорий)
        // ============================================================

        private void SetTransparencyPercent(double percent)
        {
            // Limits the input to 0–100, for example -5 becomes 0 and 140 becomes 100, so opacity
            // stays between 1.0 and 0.45.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            // Запам'ятовуємо значення слайдера як текст без ".0"
            currentTransparencyLevel = percent.ToString();

            // Ключова логіка: 
            // Слайдер 0% -> Прозорість 0% (Непрозорий вигляд, Opacity = 1  )
            // Слайдер 100% -> Прозорість 55% (Ідеальна межа, Opacity = 0.45)
            double calculatedOpacity = 1.0 - ((percent / 100.0) * 0.55);

            // The opacity applies to the whole window. For example, 50% gives 1 - 0.5 × 0.55 =
            // 0.725.
            this.Opacity = calculatedOpacity;
        }

        /// <summary>
        /// Each of the eleven buttons passes a fixed value in steps of 10, and all of them go
        /// through SetTransparencyPercent.
        /// </summary>
        private void Transparency0_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(0);
        }

        private void Transparency10_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(10);
        }

        private void Transparency20_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(20);
        }

        private void Transparency30_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(30);
        }

        private void Transparency40_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(40);
        }

        private void Transparency50_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(50);
        }

        private void Transparency60_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(60);
        }

        private void Transparency70_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(70);
        }

        private void Transparency80_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(80);
        }

        private void Transparency90_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(90);
        }

        private void Transparency100_Click(object sender, RoutedEventArgs e)
        {
            SetTransparencyPercent(100);
        }

        #endregion End Transparency Slider

        #region Start CPU Clock

        /// <summary>
        /// Returns true only for Cpu-type hardware whose name contains "AMD" or "Ryzen", ignoring
        /// case. A null name is treated as empty and gives false.
        /// </summary>
        private static bool IsAmdCpuHardware(IHardware hardware)
        {
            if (hardware.HardwareType != HardwareType.Cpu)
                return false;

            string name = hardware.Name ?? "";

            return
                name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase);
        }

        #endregion End CPU Clock

        #region Start Header Scheme

        /// <summary>
        /// Picks an outline by exact title. "GPU" and any title starting with "Graphic Card"
        /// (case-sensitive) share one shape. isInfoSection changes only the inner mark of the CPU
        /// glyph. Any title not listed gets a plain nested square.
        /// </summary>
        private System.Windows.FrameworkElement CreateSectionVectorIcon(
            string title,
            bool isInfoSection)
        {
            Geometry data = title switch
            {
                "CPU" or "Processor" => Geometry.Parse(
                    isInfoSection
                        ? "M4,4 H12 V12 H4 Z M6,2 V4 M10,2 V4 M6,12 V14 M10,12 V14 M2,6 H4 M2,10 H4 M12,6 H14 M12,10 H14 M7.7,6.2 H8.3 M8,7.5 V10"
                        : "M4,4 H12 V12 H4 Z M6,2 V4 M10,2 V4 M6,12 V14 M10,12 V14 M2,6 H4 M2,10 H4 M12,6 H14 M12,10 H14 M5.8,8.8 L7,7.2 L8.2,9.8 L10.2,6.3"),
                string gpuTitle when gpuTitle == "GPU" || gpuTitle.StartsWith("Graphic Card", StringComparison.Ordinal) => Geometry.Parse("M2,5 H12.5 V11 H2 Z M12.5,6 H14 V10 H12.5 M4.8,8 m-1.7,0 a1.7,1.7 0 1,0 3.4,0 a1.7,1.7 0 1,0 -3.4,0 M9.5,8 m-1.7,0 a1.7,1.7 0 1,0 3.4,0 a1.7,1.7 0 1,0 -3.4,0 M4,11 V13 M6,11 V13 M8,11 V13"),
                "Cooling" => Geometry.Parse("M8,2.5 A5.5,5.5 0 1,1 7.99,2.5 M8,8 M8,4.5 C9.4,4.5 10.2,5.4 9.6,6.5 L8.4,7.6 M11.5,8 C11.5,9.4 10.6,10.2 9.5,9.6 L8.4,8.4 M8,11.5 C6.6,11.5 5.8,10.6 6.4,9.5 L7.6,8.4 M4.5,8 C4.5,6.6 5.4,5.8 6.5,6.4 L7.6,7.6 M8,6.9 A1.1,1.1 0 1,1 7.99,6.9"),
                "Motherboard" => Geometry.Parse("M3,3 H13 V13 H3 Z M5,5 H9 V9 H5 Z M10.5,5 H12 M10.5,7 H12 M10.5,9 H12 M5,11 H7 M8.5,11 H11 M4,4 V2.5 M7,4 V2.5 M10,4 V2.5"),
                "Voltages" => Geometry.Parse("M9,2 L5.8,8 H8 L6.8,14 L11,7.2 H8.7 Z"),
                "RAM" => Geometry.Parse("M2.5,5 H13.5 V11 H2.5 Z M4,6.5 H5.5 V9.5 H4 Z M6.5,6.5 H8 V9.5 H6.5 Z M9,6.5 H10.5 V9.5 H9 Z M11.5,6.5 H12 V9.5 H11.5 Z M4,11 V13 M6,11 V13 M8,11 V13 M10,11 V13 M12,11 V13"),
                "Storage" => Geometry.Parse("M3,3.5 H13 V12.5 H3 Z M5,6 H11 M5,8 H11 M5,10 H8.5 M11.2,10.2 A0.8,0.8 0 1,1 9.6,10.2 A0.8,0.8 0 1,1 11.2,10.2"),
                "Network" => Geometry.Parse("M3,5 C6,2.5 10,2.5 13,5 M5,7 C7,5.5 9,5.5 11,7 M6.7,9 C7.5,8.4 8.5,8.4 9.3,9 M8,11.2 A0.8,0.8 0 1,1 7.99,11.2"),
                "Unknown" or "Other / Unknown Sensors" or "Other" => Geometry.Parse("M8,2.5 A5.5,5.5 0 1,1 7.99,2.5 M6.5,6.3 C6.7,5.1 7.5,4.6 8.5,4.6 C9.8,4.6 10.7,5.4 10.7,6.5 C10.7,7.5 10.1,8 9.2,8.5 C8.4,8.9 8,9.4 8,10.2 M8,12.2 H8.05"),
                _ => Geometry.Parse("M3,3 H13 V13 H3 Z M5,5 H11 V11 H5 Z")
            };

            // The fill is transparent, so only the strokes show, and the round caps and joins keep
            // line ends smooth.
            Path icon = new()
            {
                Data = data,
                StrokeThickness = 1.45, 
                Stretch = Stretch.Uniform,
                Fill = Brushes.Transparent, 
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };

            // Uses a resource reference instead of a fixed brush, so the stroke follows later
            // changes to HdtMutedTextBrush.
            icon.SetResourceReference(
                Path.StrokeProperty,
                "HdtMutedTextBrush");

            // The Viewbox scales the path to 16x16 whatever its own bounds, so every header icon
            // is the same size.
            Viewbox wrapper = new()
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                Child = icon
            };

            return wrapper;
        }

        #endregion End Header Scheme
    }
}
