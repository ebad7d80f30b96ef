/*
 * Builds and refreshes the name/value rows of the window's info panels, and fits the window and
 * its side buttons to the screen. AddInfo creates a three-column row and stores its value and max
 * TextBlocks in infoValues under a key. UpdateInfoValue later rewrites those blocks through that
 * key, so it changes nothing for a row that was never added. AddOtherSensorIfUseful drops sensors
 * matched by the specific CPU and GPU predicates and passes the rest to AddSensor with a running
 * maximum. DisposeTrayIcon tears down the tray icon.
 */
using System;
using LibreHardwareMonitor.Hardware;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Appends the row to the open section panel, or to SystemInfoPanel when no section is
        /// open. Later updates find the row's TextBlocks by key, or by name when key is null.
        /// </summary>
        private void AddInfo(string name, string value, string? key = null)
        {
            StackPanel activePanel = currentInfoSectionPanel ?? SystemInfoPanel;
            Grid row = new();
            bool hasMaxTracking = IsMaxTracked(name);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            ColumnDefinition valueColumn = new() { Width = new GridLength(1, GridUnitType.Star) };
            row.ColumnDefinitions.Add(valueColumn);
            // Untracked rows get a zero-width max column and no max box, so the star-sized value
            // column takes all the width left after the 120-pixel name column.
            ColumnDefinition maxColumn = new() { Width = hasMaxTracking ? new GridLength(90) : new GridLength(0) };
            row.ColumnDefinitions.Add(maxColumn);
            Border rowBorder = new()
            {
                Background = HdtRowBrush,
                BorderBrush = HdtSoftBorderBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(0, 0, 0, 2),
                MinHeight = 20
            };
            TextBlock nameText = new()
            {
                Text = name,
                Foreground = HdtTextBrush,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5
            };
            Brush valueBrush = HdtValueBrush;
            FontWeight valueWeight = FontWeights.Normal;
            // The prefix test makes every "Disk …" row bold, such as "Disk 0".
            if (name == "Manufacturer" || name.StartsWith("Disk "))
                valueWeight = FontWeights.Bold;
            if (name == "Processor")
            {
                valueWeight = FontWeights.Bold;
                // Under the three named skins the value keeps the skin's own brush; only other
                // skins get vendor colours. Lowercasing lets "Intel(R) Core" match "intel".
                if (!IsBlackNoirSkin && !IsRainbowABCDSkin && !IsYellowChameleonSkin)
                {
                    string valueLower = value.ToLower();
                    if (valueLower.Contains("intel"))
                        valueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#27A3F5")); // blue
                    else if (valueLower.Contains("amd"))
                        valueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F74040")); // red
                }
            }
            if (name == "GPU Name")
            {
                valueWeight = FontWeights.Bold;
                if (!IsBlackNoirSkin && !IsRainbowABCDSkin && !IsYellowChameleonSkin)
                {
                    string gpuLower = value.ToLower();
                    // NVIDIA is tested first, so a name containing both "nvidia" and "amd" turns
                    // green. "radeon" catches AMD cards whose name lacks "amd".
                    if (gpuLower.Contains("nvidia"))
                        valueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35AD26")); // green
                    else if (gpuLower.Contains("amd") || gpuLower.Contains("radeon"))
                        valueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F74040")); // red
                }
            }
            TextBlock valueText = new()
            {
                Text = value,
                Foreground = valueBrush,
                FontWeight = valueWeight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 12.5
            };
            EnableCopy(valueText);

            // The max TextBlock is built even for untracked rows, so every stored pair has a
            // maxText that UpdateInfoValue can clear.
            TextBlock maxText = new()
            {
                Text = "",
                Foreground = IsBlackNoirSkin ? BlackNoirMaxBrush : IsRainbowABCDSkin ? RainbowMaxBrush : IsYellowChameleonSkin ? YellowChameleonMaxBrush : MaxInfoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
                FontSize = 12.5
            };
            Border maxBox = new()
            {
                Background = HdtMaxBoxBrush,
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(6, 0, 0, 0),
                Child = maxText
            };

            Grid.SetColumn(nameText, 0);
            Grid.SetColumn(valueText, 1);
            if (hasMaxTracking)
                Grid.SetColumn(maxBox, 2);

            row.Children.Add(nameText);
            row.Children.Add(valueText);
            if (hasMaxTracking)
                row.Children.Add(maxBox);

            rowBorder.Child = row;
            activePanel.Children.Add(rowBorder);
            // Storing under an existing key replaces the stored pair, so only the newest row under
            // that key gets updates.
            infoValues[key ?? name] = (valueText, maxText);
        }
        private void AddOtherSensorIfUseful(IHardware hardware, ISensor sensor)
        {
            // Sensors with no reading, or whose formatted text is blank, are skipped.
            if (sensor.Value == null)
                return;

            string valueText = FormatSensorValue(sensor);
            if (string.IsNullOrWhiteSpace(valueText))
                return;
            // This label is also the key for UpdateMaxValue. For hardware "H" with a Temperature
            // sensor "Core #1", it is "H / Temperature / Core #1", so sensors alike in all three
            // parts share one maximum.
            string fullName = $"{hardware.Name} / {sensor.SensorType} / {sensor.Name}";
            if (IsGpuHardware(hardware) && (IsGpuLoadSensor(sensor) || IsGpuCoreTempSensor(sensor) || IsGpuPowerSensor(sensor) || IsGpuCoreClockSensor(sensor) || IsGpuMemoryClockSensor(sensor)))
                return;
            if (hardware.HardwareType == HardwareType.Cpu && (IsCpuTotalLoadSensor(sensor) || IsCpuPackageTempSensor(sensor) || IsCpuCoreMaxTempSensor(sensor) || IsCpuCoreTempSensor(sensor) || IsCpuPowerSensor(sensor) || IsCpuClockSensor(sensor) || IsCpuVoltageSensor(sensor)))
                return;
            // The maximum is shown with up to three decimals, for example 3.14159 as "3.142" and
            // 41.5 as "41.5".
            AddSensor(otherSensorsSection, fullName, valueText, $"{UpdateMaxValue(fullName, sensor.Value.Value):0.###}", InfoBrush);
        }
        /// <summary>
        /// Keeps the window inside the screen's work area (the screen less the taskbar) and starts
        /// it centred there; on a short screen the side buttons then shrink with the window.
        /// </summary>
        private void AdjustWindowToScreen()
        {
            Rect workArea = SystemParameters.WorkArea;
            MaxWidth = workArea.Width;
            MaxHeight = workArea.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        private void AdjustSideButtonsToWindowHeight()
        {
            // The scale is the height over 950, clamped to 0.68–1. At height 760 it is 0.8, giving
            // tall buttons 112, the close button 88 and widths 17.6 and 24. At 500 it clamps to
            // 0.68, and at 1200 it stays 1.
            double scale = Math.Min(1.0, ActualHeight / 950.0);
            scale = Math.Max(0.68, scale);

            double tallButtonHeight = 140 * scale;
            double actionButtonHeight = 110 * scale;
            double buttonWidth = 22 * scale;
            double closeWidth = 30 * scale;

            ToggleCorePanelButton.Height = tallButtonHeight;
            ToggleCorePanelButton.Width = buttonWidth;

            ToggleOverclockPanelButton.Height = tallButtonHeight;
            ToggleOverclockPanelButton.Width = buttonWidth;

            ToggleBenchmarkPanelButton.Height = tallButtonHeight;
            ToggleBenchmarkPanelButton.Width = buttonWidth;

            ToggleStressTestPanelButton.Height = tallButtonHeight;
            ToggleStressTestPanelButton.Width = buttonWidth;

            CloseSidePanelButton.Height = actionButtonHeight;
            CloseSidePanelButton.Width = closeWidth;

            // The top margins step by 290 × scale (-700, -410, -120, 170), so the four buttons
            // keep the same relative spacing at every scale.
            ToggleCorePanelButton.Margin = new Thickness(-18 * scale, -700 * scale, -8 * scale, 0);
            ToggleOverclockPanelButton.Margin = new Thickness(-18 * scale, -410 * scale, -8 * scale, 0);
            ToggleBenchmarkPanelButton.Margin = new Thickness(-18 * scale, -120 * scale, -8 * scale, 0);
            ToggleStressTestPanelButton.Margin = new Thickness(-18 * scale, 170 * scale, -8 * scale, 0);
        }
        /// <summary>
        /// Names never registered by AddInfo are ignored.
        /// </summary>
        private void UpdateInfoValue(string name, string value, Brush? color = null)
        {
            if (!infoValues.ContainsKey(name))
                return;
            var pair = infoValues[name];
            pair.valueText.Text = value;
            bool isDiskSpeed = name == "Read Speed" || name == "Write Speed" || name == "Download" || name == "Upload";
            // A given colour wins. The four speed rows get grey 170,170,170 and every other row
            // gets white, which replaces any vendor colour AddInfo set.
            if (color != null)
                pair.valueText.Foreground = color;
            else if (isDiskSpeed)
                pair.valueText.Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170));
            else
                pair.valueText.Foreground = Brushes.White;
            if (IsMaxTracked(name))
            {
                // The parsed reading goes through UpdateGpuInfoMax, and the maximum it returns is
                // shown without decimals, so 87.6 shows as "88".
                double parsedValue = ParseValue(value);
                double maxValue = UpdateGpuInfoMax(name, parsedValue);
                pair.maxText.Text = $"{maxValue:0}";
                pair.maxText.Foreground = Brushes.Gray;
            }
            else
            {
                // Untracked rows always have their max text cleared.
                pair.maxText.Text = "";
            }
        }
        private void DisposeTrayIcon()
        {
            // Any exception during teardown is swallowed, so this method never throws to its
            // caller.
            try
            {
                if (trayIcon == null)
                    return;
                // The icon is hidden and its menu and image are detached before Dispose. Setting
                // the field to null afterwards makes a second call return at the null check.
                trayIcon.Visible = false;
                trayIcon.ContextMenuStrip = null;
                trayIcon.Icon = null;
                trayIcon.Dispose();
                trayIcon = null!;
            }
            catch
            {
            }
        }
    }
}
