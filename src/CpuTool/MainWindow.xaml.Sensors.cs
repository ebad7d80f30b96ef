/*
 * Turns LibreHardwareMonitor sensor readings into display strings, sensor cards and text logs for
 * the main window. ReadGpuSensor sorts one GPU sensor by its type and lowercase name, and stores
 * both numbers and formatted text in window fields. CreateSection and AddInfoHeader build the
 * bordered cards. AddSensor then fills those cards with rows, keyed by section and name, so the
 * first call builds a row and later calls only rewrite its text and colours.
 * AddExtendedLibreSensorReadouts picks a few extra motherboard, CPU and GPU sensors and sends them
 * through AddSensor with a tracked maximum. The sensors log keeps a writer open that loggingTimer
 * drives, while the other logs open, write and close a writer in one click; every log writer calls
 * RefreshAllHardware before it reads values.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CpuTool
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handles one sensor per call. When several sensors match the same field, the one
        /// enumerated last overwrites the earlier ones, except for load, where "gpu core" takes
        /// priority.
        /// </summary>
        private void ReadGpuSensor(ISensor sensor)
        {
            // A sensor without a reading changes no field, so the previous text stays on screen.
            if (sensor.Value == null) return;
            // Lowercased once so every match below compares against lowercase literals, whatever
            // casing the library reports.
            string name = sensor.Name.ToLowerInvariant();
            double value = sensor.Value.Value;

            if (sensor.SensorType == SensorType.Load)
            {
                // Exact-name match, so a name such as "gpu core max" is not a core-load candidate.
                bool isGpuCore =
                    name == "d3d 3d" ||
                    name == "gpu core" ||
                    name == "gpu" ||
                    name == "graphics";
                bool isOtherLoad =
                    name.Contains("memory") ||
                    name.Contains("copy") ||
                    name.Contains("video") ||
                    name.Contains("encode") ||
                    name.Contains("decode") ||
                    name.Contains("compute") ||
                    name.Contains("timer") ||
                    name.Contains("security") ||
                    name.Contains("bus");
                if (isGpuCore && !isOtherLoad)
                {
                    // "gpu core" always overwrites. The other three names fill in only while
                    // gpuLoadValue is still negative. Example: "d3d 3d" at 40 and then "gpu core"
                    // at 35 shows 35; "gpu core" at 35 first leaves 35, because 35 is not below
                    // zero.
                    if (name == "gpu core")
                    {
                        gpuLoadValue = sensor.Value.Value;
                        // Format "0" rounds to a whole number, so 42.6 is shown as "43 %".
                        gpuLoad = $"{gpuLoadValue:0} %";
                    }
                    else if (gpuLoadValue < 0)
                    {
                        gpuLoadValue = sensor.Value.Value;
                        gpuLoad = $"{gpuLoadValue:0} %";
                    }
                }
            }

            if (sensor.SensorType == SensorType.Temperature)
            {
                // The core and memory temperature checks are separate ifs, so one sensor whose
                // name matched both lists would set both fields.
                if (name == "gpu core" || name.Contains("gpu core") || name.Contains("gpu temperature") || name.Contains("edge"))
                {
                    gpuCoreTempValue = value;
                    gpuCoreTemp = $"{gpuCoreTempValue:0} °C";
                }
                if (name == "gpu memory" || name.Contains("gpu memory") || name.Contains("memory junction") ||
                    name.Contains("memory temperature") || name.Contains("vram"))
                {
                    gpuMemTempValue = value;
                    gpuMemTemp = $"{gpuMemTempValue:0} °C";
                }
            }

            if (sensor.SensorType == SensorType.Clock)
            {
                // A name that contains "graphics" or "gpu core" but also "memory" is kept out of
                // the core clock by the inner check.
                if (name == "gpu core" || name.Contains("gpu core") || name.Contains("graphics"))
                {
                    if (!name.Contains("memory"))
                    {
                        gpuCoreClock = $"{value:0} MHz";
                    }
                }

                if (name == "gpu memory" || name.Contains("gpu memory") || name.Contains("memory clock") ||
                    name.Contains("vram clock"))
                {
                    gpuMemClock = $"{value:0} MHz";
                }
            }

            if (sensor.SensorType == SensorType.Power)
            {
                // The bare "package" test matches any name that contains it, so it also covers
                // "gpu package". The last matching power sensor wins.
                if (name.Contains("gpu package") || name.Contains("gpu power") || name.Contains("board power") ||
                    name.Contains("total graphics") || name.Contains("graphics power") || name.Contains("chip power") ||
                    name.Contains("asic power") || name.Contains("package"))
                {
                    gpuPowerValue = value;
                    gpuPower = $"{gpuPowerValue:0.0} W";
                }
            }

            if (sensor.SensorType == SensorType.Voltage)
            {
                if (name.Contains("gpu core") || name.Contains("vddc") || name.Contains("gpu voltage") ||
                    name.Contains("core voltage"))
                {
                    // Three decimals, so 0.8125 is shown as "0.813 V" (with the decimal separator
                    // of the current culture).
                    gpuVoltage = $"{value:0.000} V";
                }
            }

            if (sensor.SensorType == SensorType.Fan)
            {
                // The final Contains("fan") accepts every fan-type sensor. With several fans, the
                // last one enumerated supplies the RPM and the overlay value.
                if (name == "gpu" || name == "gpu fan" || name.Contains("gpu fan") || name.Contains("fan 1") ||
                    name.Contains("fan #1") || name.Contains("cooler") || name.Contains("fan"))
                {
                    // This code only sets the flag to true and never clears it.
                    gpuFanRpmSensorDetected = true;
                    gpuFanRpm = $"{value:0} RPM";
                    overlayGpuFanValue = value;
                }
            }
            if (sensor.SensorType == SensorType.Control)
            {
                // Uses the same broad "fan" match as the RPM branch, but an exact name "gpu" is
                // not accepted here.
                if (name == "gpu fan" || name.Contains("gpu fan") || name.Contains("fan 1") ||
                    name.Contains("fan #1") || name.Contains("cooler") || name.Contains("fan"))
                {
                    gpuFanPercent = $"{value:0} %";
                }
            }
        }

        /// <summary>
        /// Builds one bordered card whose content panel holds the header grid (icon, title, MAX
        /// column) as child 0, and returns that panel so rows can be added under the header. The
        /// "Other / Unknown Sensors" card goes into SystemInfoPanel; every other title goes into
        /// SensorsPanel.
        /// </summary>
        private StackPanel CreateSection(string title)
        {
            var contentPanel = new StackPanel { Margin = new Thickness(0) };
            // _zeroGravityLayout only changes the geometry: corner radius 15 instead of 10, side
            // margins 3 instead of 0, and a bottom gap of 13 instead of 10.
            var card = new Border
            {
                Background = HdtCardBrush,
                BorderBrush = HdtSoftBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(_zeroGravityLayout ? 15 : 10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(_zeroGravityLayout ? 3 : 0, 0, _zeroGravityLayout ? 3 : 0, _zeroGravityLayout ? 13 : 10),
                Effect = HdtPanelShadowEffect()
            };
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var headerIcon = CreateSectionVectorIcon(title, false);
            headerIcon.Width = 18;
            headerIcon.Height = 14;
            headerIcon.VerticalAlignment = VerticalAlignment.Top;
            headerIcon.HorizontalAlignment = HorizontalAlignment.Left;
            headerIcon.Margin = new Thickness(0, 1, 4, 0);
            var titleText = new TextBlock { Text = title, Foreground = HdtTextBrush, FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Top };
            var maxHeader = new TextBlock
            {
                Text = "MAX",
                Foreground = HdtMutedTextBrush,
                FontSize = 13,
                Margin = new Thickness(0, 0, 10, 0),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Width = 56,
                TextAlignment = TextAlignment.Center
            };
            // The arrow shows whether the collapsible section's rows are visible: ▼ when expanded,
            // ▶ when collapsed.
            if (title == "Other / Unknown Sensors")
            {
                maxHeader.Text = otherUnknownSensorsExpanded ? "MAX ▼" : "MAX ▶";
            }
            Grid.SetColumn(headerIcon, 0);
            Grid.SetColumn(titleText, 1);
            Grid.SetColumn(maxHeader, 2);
            headerGrid.Children.Add(headerIcon);
            headerGrid.Children.Add(titleText);
            headerGrid.Children.Add(maxHeader);
            contentPanel.Children.Add(headerGrid);
            if (title == "Other / Unknown Sensors")
            {
                // Each build of this section resets the flag to collapsed. AddSensor reads the
                // same flag to decide whether a new row in the other-sensors section starts
                // hidden.
                otherUnknownSensorsExpanded = false;
                headerGrid.Cursor = System.Windows.Input.Cursors.Hand;
                headerGrid.MouseLeftButtonDown += (s, e) =>
                {
                    otherUnknownSensorsExpanded = !otherUnknownSensorsExpanded;
                    maxHeader.Text = otherUnknownSensorsExpanded ? "MAX ▼" : "MAX ▶";
                    // The loop starts at 1 to skip the header grid, so only sensor rows are shown
                    // or collapsed.
                    for (int i = 1; i < contentPanel.Children.Count; i++)
                    {
                        contentPanel.Children[i].Visibility = otherUnknownSensorsExpanded ? Visibility.Visible : Visibility.Collapsed;
                    }
                };
            }
            card.Child = contentPanel;
            if (title == "Other / Unknown Sensors")
            {
                SystemInfoPanel.Children.Add(card);
            }
            else
            {
                SensorsPanel.Children.Add(card);
            }
            return contentPanel;
        }

        /// <summary>
        /// Hides a pump row in the cooling section when its value is zero or unavailable. CPU or
        /// GPU rows whose name contains "Load" are always shown, even at "0 %". Other CPU, GPU,
        /// voltage and motherboard rows are hidden when zero or unavailable. Rows in any other
        /// section are always shown. Example: "CPU Package" with "0.0 W" in cpuSection is hidden.
        /// </summary>
        private bool ShouldHideSensorDisplay(StackPanel section, string name, string value)
        {
            bool isCpu = section == cpuSection;
            bool isGpu = section == gpuSection;
            bool isVoltage = section == voltageSection;
            bool isMotherboard = section == motherboardSection;
            if (section == coolingSection)
            {
                // In the cooling section, only pump rows are ever hidden; a fan at "0 RPM" stays
                // visible.
                return name.Contains("Pump", StringComparison.OrdinalIgnoreCase) && IsZeroOrNotAvailable(value);
            }
            if ((isCpu || isGpu) && name.Contains("Load", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if ((isCpu || isGpu || isVoltage || isMotherboard) && IsZeroOrNotAvailable(value))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true for null, blank or placeholder text, and for any number that is zero,
        /// negative or NaN once unit suffixes are removed. Text that still does not parse returns
        /// false, so the row stays visible.
        /// </summary>
        private bool IsZeroOrNotAvailable(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            string trimmed = value.Trim();
            if (trimmed.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("NA", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("NaN", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                trimmed == "-") return true;
            // The "/s" units are removed before the bare "GB" and "MB", so "120 MB/s" becomes
            // "120". The other order would leave "120 /s", which does not parse. Replace is
            // case-sensitive, so a lowercase unit is left in place.
            string numeric = trimmed
                .Replace("°C", "")
                .Replace("%", "")
                .Replace("RPM", "")
                .Replace("MHz", "")
                .Replace("MB/s", "")
                .Replace("GB/s", "")
                .Replace("KB/s", "")
                .Replace("W", "")
                .Replace("V", "")
                .Replace("A", "")
                .Replace("GB", "")
                .Replace("MB", "")
                .Trim();
            // Tries the current culture first and falls back to the invariant culture. Example: "0
            // RPM" becomes "0", parses to 0 and returns true; "3.300 V" parses to 3.3 and returns
            // false.
            if (double.TryParse(numeric, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double result))
            {
                return double.IsNaN(result) || result <= 0;
            }
            if (double.TryParse(numeric, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                return double.IsNaN(result) || result <= 0;
            }
            return false;
        }

        /// <summary>
        /// Adds rows for a fixed whitelist of extra sensors, for motherboard, CPU and NVIDIA, AMD
        /// or Intel GPU hardware only. The whitelisted sensors are board voltages, numbered board
        /// temperatures, CPU northbridge and core voltages, and some GPU engine loads.
        /// </summary>
        private void AddExtendedLibreSensorReadouts()
        {
            // Does nothing until the computer object exists.
            if (computer == null) return;
            foreach (IHardware hardware in computer.Hardware)
            {
                bool isMotherboard = hardware.HardwareType == HardwareType.Motherboard;
                bool isCpu = hardware.HardwareType == HardwareType.Cpu;
                bool isGpu =
                    hardware.HardwareType == HardwareType.GpuNvidia ||
                    hardware.HardwareType == HardwareType.GpuAmd ||
                    hardware.HardwareType == HardwareType.GpuIntel;
                if (!isMotherboard && !isCpu && !isGpu) continue;
                foreach (ISensor sensor in EnumerateSensorsRecursive(hardware))
                {
                    if (!sensor.Value.HasValue) continue;
                    double value = sensor.Value.Value;
                    // NaN and infinite readings are skipped so that neither the displayed text nor
                    // the tracked maximum becomes non-finite.
                    if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                    string original = sensor.Name.Trim();
                    string name = original.ToLowerInvariant();
                    // targetSection stays null unless one of the whitelists below matches; a null
                    // section ends this sensor's pass at the continue further down.
                    StackPanel targetSection = null;
                    string displayName = original;
                    string suffix = "";
                    string format = "0";
                    if (isMotherboard && sensor.SensorType == SensorType.Voltage)
                    {
                        // Exact match on the trimmed, lowercased name, so "VBAT" matches but "VBAT
                        // 2" does not.
                        if (name == "vcc3v" || name == "vsb3v" || name == "cmos battery" || name == "vbat" || name == "+3.3v" || name == "3.3v")
                        {
                            targetSection = voltageSection;
                            displayName = "Board " + original;
                            suffix = " V";
                            format = "0.000";
                        }
                    }
                    if (isMotherboard && sensor.SensorType == SensorType.Temperature)
                    {
                        // Only numbered generic board temperatures are taken, for example
                        // "Temperature #3", which is shown as "Board Temperature #3".
                        if (name.StartsWith("temperature #") || name.StartsWith("temp #"))
                        {
                            targetSection = motherboardSection;
                            displayName = "Board " + original;
                            suffix = " °C";
                        }
                    }
                    if (isCpu && sensor.SensorType == SensorType.Voltage)
                    {
                        if (name == "northbridge" || name == "cpu cores")
                        {

                            targetSection = voltageSection;
                            displayName = "CPU " + original + " Voltage";
                            suffix = " V";
                            format = "0.000";
                        }
                    }
                    if (isGpu && sensor.SensorType == SensorType.Load)
                    {
                        // Exact names only. "gpu board power" is accepted here because it arrives
                        // as a Load-type sensor.
                        if (name == "gpu memory controller" ||
                            name == "gpu video engine" || name == "gpu memory" ||
                            name == "gpu bus" || name == "gpu board power")
                        {
                            targetSection = gpuSection;
                            displayName = original + " Load";
                            suffix = " %";
                            format = "0.0";
                        }
                    }
                    if (targetSection == null) continue;
                    // Example key: "Libre Extra / CPU / Voltage / CPU Cores". The key holds no
                    // hardware identifier, so same-named sensors on two GPUs share one tracked
                    // maximum.
                    string stableKey =
                        "Libre Extra / " +
                        (isMotherboard ? "Board" : isCpu ? "CPU" : "GPU") +
                        " / " + sensor.SensorType.ToString() + " / " + original;
                    // Uses the current culture. Format "0.000" turns 1.2345 into "1.235" before "
                    // V" is appended.
                    string valueText = value.ToString(format) + suffix;
                    // The maximum from UpdateMaxValue is formatted with the same pattern and
                    // suffix as the current value, so the two columns line up.
                    string maxText = UpdateMaxValue(stableKey, value).ToString(format) + suffix;
                    // Only temperature rows get a value-dependent colour; all other extra rows use
                    // InfoBrush.
                    AddSensor(targetSection, displayName, valueText, maxText, suffix == " °C" ? GetTemperatureBrush(value) : InfoBrush);
                }
            }
        }

        /// <summary>
        /// Creates a row on the first call for a section and name, and on later calls only rewrites
        /// the stored TextBlocks. When ShouldHideSensorDisplay says hide, the method returns before
        /// either path, so a row that already exists keeps its last text.
        /// </summary>
        private void AddSensor(StackPanel section, string name, string value, string maxValue, System.Windows.Media.Brush color)
        {
            if (ShouldHideSensorDisplay(section, name, value))
            {
                return;
            }
            // The section's hash code separates sections, so the same name in two sections gives
            // two independent rows.
            string key = section.GetHashCode().ToString() + "_" + name;
            if (sensorValues.ContainsKey(key))
            {
                sensorValues[key].ValueText.Text = value;
                sensorValues[key].ValueText.Foreground = color;
                sensorValues[key].MaxText.Text = maxValue;
                // Opacity is set again on every update so the max column stays dimmed at 0.55.
                sensorValues[key].MaxText.Opacity = 0.55;
                double maxRealValue = 0;
                // Units are stripped and the remaining text parsed with the current culture. A
                // failed parse leaves 0, and the colour brushes below then receive 0. Example: "85
                // °C" becomes 85.
                double.TryParse(maxValue
                    .Replace("°C", "")
                    .Replace("%", "")
                    .Replace("W", "")
                    .Replace("V", "")
                    .Replace("MHz", "")
                    .Replace("RPM", "")
                    .Trim(), out maxRealValue);
                // Brush choice on update: Black Noir skin first, then temperature, watts, usage or
                // load, +12V, +5V, and finally MaxInfoBrush. The first matching case wins.
                if (IsBlackNoirSkin)
                {
                    sensorValues[key].MaxText.Foreground = BlackNoirMaxBrush;
                }
                else if (maxValue.Contains("\u00b0C"))
                {
                    sensorValues[key].MaxText.Foreground = GetTemperatureBrush(maxRealValue);
                }
                else if (maxValue.Contains("W"))
                {
                    sensorValues[key].MaxText.Foreground = name.Contains("GPU")
                        ? GetGpuPowerBrush(maxRealValue)
                        : GetPowerBrush(maxRealValue);
                }
                else if (name.Contains("Usage") || name.Contains("Load"))
                {
                    sensorValues[key].MaxText.Foreground = GetCoreUsageBrush(maxRealValue);
                }
                else if (name == "+12V")
                {
                    sensorValues[key].MaxText.Foreground = GetPlus12VoltageBrush(maxRealValue);
                }
                else if (name == "+5V")
                {
                    sensorValues[key].MaxText.Foreground = GetPlus5VoltageBrush(maxRealValue);
                }
                else
                {
                    sensorValues[key].MaxText.Foreground = MaxInfoBrush;
                }
                return;
            }
            // Creation path: a two-column grid with the name on the left and a right-aligned value
            // panel (current value, then max).
            var sensorGrid = new Grid();
            sensorGrid.ColumnDefinitions.Add(new ColumnDefinition());
            sensorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var sensorCard = new Border
            {
                Background = HdtRowBrush,
                BorderBrush = HdtSoftBorderBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 0, 2),
                MinHeight = 20
            };
            // Long names are cut with an ellipsis at 260 units so the value column keeps its
            // place.
            var left = new TextBlock
            {
                Text = name,
                Foreground = HdtTextBrush,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                MaxWidth = 260
            };
            var valueText = new TextBlock
            {
                Text = value,
                Foreground = color,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold
            };
            // Uses the same unit stripping and zero fallback as the update path, so a row gets the
            // same max colour when it is built.
            double maxRealValue2 = 0;
            double.TryParse(maxValue
                .Replace("°C", "")
                .Replace("%", "")
                .Replace("W", "")
                .Replace("V", "")
                .Replace("MHz", "")
                .Replace("RPM", "")
                .Trim(), out maxRealValue2);
            // The Black Noir, Rainbow and Yellow Chameleon skins each force their own max brush
            // before any value-based colouring.
            System.Windows.Media.Brush maxColor;
            if (IsBlackNoirSkin)
            {
                maxColor = BlackNoirMaxBrush;
            }
            else if (IsRainbowABCDSkin)
            {
                maxColor = RainbowMaxBrush;
            }
            else if (IsYellowChameleonSkin)
            {
                maxColor = YellowChameleonMaxBrush;
            }
            else if (maxValue.Contains("°C"))
            {
                maxColor = GetTemperatureBrush(maxRealValue2);
            }
            else if (maxValue.Contains("W"))
            {
                maxColor = name.Contains("GPU")
                    ? GetGpuPowerBrush(maxRealValue2)
                    : GetPowerBrush(maxRealValue2);
            }
            else if (name.Contains("Usage") || name.Contains("Load"))
            {
                maxColor = GetCoreUsageBrush(maxRealValue2);
            }
            else if (name == "+12V")
            {
                maxColor = GetPlus12VoltageBrush(maxRealValue2);
            }
            else if (name == "+5V")
            {
                maxColor = GetPlus5VoltageBrush(maxRealValue2);
            }
            else
            {
                maxColor = MaxInfoBrush;
            }
            var maxText = new TextBlock
            {
                Text = maxValue,
                Foreground = maxColor,
                Opacity = 0.55,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Center,
                MinWidth = 60,
                FontSize = 12.5
            };
            var valuePanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            valueText.Margin = new Thickness(0, 0, 10, 0);
            valuePanel.Children.Add(valueText);
            valuePanel.Children.Add(maxText);
            Grid.SetColumn(left, 0);
            Grid.SetColumn(valuePanel, 1);
            sensorGrid.Children.Add(left);
            sensorGrid.Children.Add(valuePanel);
            sensorCard.Child = sensorGrid;
            // Keeps new rows consistent with the collapse state of the other-sensors header.
            if (section == otherSensorsSection && !otherUnknownSensorsExpanded)
            {
                sensorCard.Visibility = Visibility.Collapsed;
            }
            section.Children.Add(sensorCard);
            // The row is registered only after it is in the panel; the update path above writes
            // into exactly these two TextBlocks.
            sensorValues[key] = (valueText, maxText);
        }

        /// <summary>
        /// Rows without a maximum get an empty max text. That text parses to 0, and its colour
        /// comes from the name checks or MaxInfoBrush.
        /// </summary>
        private void AddSensor(StackPanel section, string name, string value, System.Windows.Media.Brush color)
        {
            AddSensor(section, name, value, "", color);
        }

        /// <summary>
        /// Adds a titled card to SystemInfoPanel and makes its content panel the new
        /// currentInfoSectionPanel. The top margin of 9 applies only while no info section exists
        /// yet, which in practice means the first header.
        /// </summary>
        private void AddInfoHeader(string text)
        {
            var sectionContent = new StackPanel
            {
                Margin = new Thickness(0)
            };
            var card = new Border
            {
                Background = HdtCardBrush,
                BorderBrush = HdtSoftBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, currentInfoSectionPanel == null ? 9 : 0, 0, 10),
                Effect = HdtPanelShadowEffect()
            };
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // Passes true where CreateSection passes false, and uses a 24-wide icon instead of 18.
            var icon = CreateSectionVectorIcon(text, true);
            icon.Width = 24;
            icon.Height = 14;
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            icon.Margin = new Thickness(0, 1, 4, 0);
            var titleText = new TextBlock
            {
                Text = text,
                Foreground = HdtTextBrush,
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(icon, 0);
            Grid.SetColumn(titleText, 1);
            headerGrid.Children.Add(icon);
            headerGrid.Children.Add(titleText);
            sectionContent.Children.Add(headerGrid);
            card.Child = sectionContent;
            SystemInfoPanel.Children.Add(card);
            currentInfoSectionPanel = sectionContent;
        }

        /// <summary>
        /// Adds a right-click "Copy" menu to a TextBlock.
        /// </summary>
        private void EnableCopy(TextBlock textBlock)
        {
            textBlock.Cursor = System.Windows.Input.Cursors.Hand;
            textBlock.ToolTip = "Right click to copy";
            var menu = new ContextMenu
            {
                Background = HdtBrush("HdtPanelBrush", System.Windows.Media.Brushes.DimGray),
                Foreground = HdtBrush("HdtTextBrush", System.Windows.Media.Brushes.White),
                BorderBrush = HdtBrush("HdtSoftBorderBrush", System.Windows.Media.Brushes.Gray),
                BorderThickness = new Thickness(1)
            };
            var copyItem = new MenuItem
            {
                Header = "Copy",
                Foreground = HdtBrush("HdtTextBrush", System.Windows.Media.Brushes.White),
                Background = HdtBrush("HdtButtonBrush", System.Windows.Media.Brushes.DimGray)
            };
            // The lambda reads textBlock.Text at click time, so the copy reflects the current text
            // rather than the text when the menu was built.
            copyItem.Click += (s, e) => System.Windows.Clipboard.SetText(textBlock.Text);
            menu.Items.Add(copyItem);
            textBlock.ContextMenu = menu;
        }

        private void LoggingTimer_Tick(object sender, EventArgs e)
        {
            // Runs on every tick, but WriteSensorsLog returns at once while no sensors log is
            // open.
            WriteSensorsLog();
        }

        /// <summary>
        /// Returns a path under the application folder in "HDTeX Logs\&lt;folder&gt;", after
        /// creating the folder if needed. The file name carries a timestamp to the second, so two
        /// calls with the same prefix in the same second give the same path.
        /// </summary>
        private string CreateLogFile(string folder, string prefix)
        {
            string logDirectory = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "HDTeX Logs",
                folder);

            Directory.CreateDirectory(logDirectory);

            string fileName =
                $"HDTeX_{prefix}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";

            return Path.Combine(logDirectory, fileName);
        }

        private void StartLogging()
        {
            loggingTimer.Start();
        }

        private void StopLoggingIfNeeded()
        {
            // The timer stops only when no sensors log writer is open.
            if (sensorsLogWriter == null)
            {
                loggingTimer.Stop();
            }
        }

        /// <summary>
        /// Checked, it opens a new sensors log that the timer writes every second; unchecked, it
        /// closes the log and stops the timer.
        /// </summary>
        private void SensorsLog_Click(object sender, RoutedEventArgs e)
        {
            // Any open sensors log is closed first, so checking the item again starts a fresh file
            // rather than leaving an earlier writer open.
            sensorsLogWriter?.Dispose();
            sensorsLogWriter = null;

            if (((MenuItem)sender).IsChecked)
            {
                sensorsLogWriter = new StreamWriter(CreateLogFile("Sensors", "Sensors"));
                StartLogging();
            }

            // After a new writer has been opened this call does nothing. After an uncheck the
            // writer is null, so the timer stops.
            StopLoggingIfNeeded();
        }

        /// <summary>
        /// The temperature, voltage and full logs each write one block to a new file.
        /// </summary>
        private void TemperatureLog_Click(object sender, RoutedEventArgs e)
        {
            // The using assigns the field so that WriteTemperatureLog's null guard passes. The
            // writer is disposed when the block ends, and the field is then cleared so later calls
            // return early.
            using (temperatureLogWriter = new StreamWriter(CreateLogFile("Temperature", "Temperature")))
                WriteTemperatureLog();
            temperatureLogWriter = null;
        }

        private void VoltageLog_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the temperature log: open, write one block, dispose, then clear the
            // field.
            using (voltageLogWriter = new StreamWriter(CreateLogFile("Voltage", "Voltage")))
                WriteVoltageLog();
            voltageLogWriter = null;
        }

        private void FullLog_Click(object sender, RoutedEventArgs e)
        {
            // Same open, write, dispose and clear pattern, for the full log.
            using (fullLogWriter = new StreamWriter(CreateLogFile("Full", "Full")))
                WriteFullLog();
            fullLogWriter = null;
        }

        private void WriteTemperatureLog()
        {
            if (temperatureLogWriter == null)
                return;

            // Values are refreshed first so the log holds current readings rather than the last UI
            // poll.
            RefreshAllHardware();

            temperatureLogWriter.WriteLine(
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");

            // Walks each top-level hardware item and what EnumerateHardwareRecursive yields for
            // it. Only temperature sensors that have a value are written.
            foreach (IHardware hardware in computer.Hardware)
            {
                foreach (IHardware subHardware in EnumerateHardwareRecursive(hardware))
                {
                    foreach (ISensor sensor in subHardware.Sensors)
                    {
                        if (sensor.SensorType != SensorType.Temperature)
                            continue;

                        if (!sensor.Value.HasValue)
                            continue;

                        // One line per sensor: hardware name, hardware id, sensor name, sensor id,
                        // and a value with at most one decimal (45.26 becomes "45.3", 45.0 becomes
                        // "45").
                        temperatureLogWriter.WriteLine(
                            $"{subHardware.Name} | {subHardware.Identifier} | {sensor.Name} | {sensor.Identifier} | {sensor.Value.Value:0.#} °C");
                    }
                }
            }

            temperatureLogWriter.WriteLine(
                "--------------------------------------------------");

            temperatureLogWriter.Flush();
        }

        private void WriteVoltageLog()
        {
            if (voltageLogWriter == null)
                return;

            // Same refresh, walk and separator as the temperature log, but only Voltage sensors
            // are written.
            RefreshAllHardware();

            voltageLogWriter.WriteLine(
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");

            foreach (IHardware hardware in computer.Hardware)
            {
                foreach (IHardware subHardware in EnumerateHardwareRecursive(hardware))
                {
                    foreach (ISensor sensor in subHardware.Sensors)
                    {
                        if (sensor.SensorType != SensorType.Voltage)
                            continue;

                        if (!sensor.Value.HasValue)
                            continue;

                        // "0.###" keeps up to three decimals and drops trailing zeros, so 1.200 is
                        // written as "1.2 V".
                        voltageLogWriter.WriteLine(
                            $"{subHardware.Name} | {subHardware.Identifier} | {sensor.Name} | {sensor.Identifier} | {sensor.Value.Value:0.###} V");
                    }
                }
            }

            voltageLogWriter.WriteLine(
                "--------------------------------------------------");

            voltageLogWriter.Flush();
        }

        /// <summary>
        /// Writes one timestamped block per tick. Each hardware item gets a header line, then its
        /// valued sensors, then a blank line; a header is written even if none of its sensors has a
        /// value.
        /// </summary>
        private void WriteSensorsLog()
        {
            if (sensorsLogWriter == null)
                return;

            RefreshAllHardware();

            sensorsLogWriter.WriteLine(
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");

            foreach (IHardware hardware in computer.Hardware)
            {
                foreach (IHardware subHardware in
                    EnumerateHardwareRecursive(hardware))
                {
                    sensorsLogWriter.WriteLine(
                        $"[{subHardware.HardwareType}] " +
                        $"{subHardware.Name} | {subHardware.Identifier}");

                    foreach (ISensor sensor in subHardware.Sensors)
                    {
                        if (sensor.Value.HasValue)
                        {
                            // Formatted with the current culture, with at most two decimals.
                            string value =
                                sensor.Value.Value.ToString("0.##");

                            // Types not listed here, for example data or throughput sensors, are
                            // written with no unit.
                            switch (sensor.SensorType)
                            {
                                case SensorType.Temperature:
                                    value += " °C";
                                    break;

                                case SensorType.Voltage:
                                    value += " V";
                                    break;

                                case SensorType.Power:
                                    value += " W";
                                    break;

                                case SensorType.Clock:
                                    value += " MHz";
                                    break;

                                case SensorType.Load:
                                case SensorType.Control:
                                    value += " %";
                                    break;

                                case SensorType.Fan:
                                    value += " RPM";
                                    break;

                                case SensorType.Current:
                                    value += " A";
                                    break;
                            }

                            // Min and Max are the library's tracked extremes. They are written
                            // without a unit, or as "N/A" when no value is tracked.
                            string min =
                                sensor.Min.HasValue
                                ? sensor.Min.Value.ToString("0.##")
                                : "N/A";

                            string max =
                                sensor.Max.HasValue
                                ? sensor.Max.Value.ToString("0.##")
                                : "N/A";

                            sensorsLogWriter.WriteLine(
                                $"{sensor.SensorType} | " +
                                $"{sensor.Name} | " +
                                $"{sensor.Identifier} | " +
                                $"Value={value} | " +
                                $"Min={min} | " +
                                $"Max={max}");
                        }
                    }

                    sensorsLogWriter.WriteLine("");
                }
            }

            sensorsLogWriter.WriteLine(
                "--------------------------------------------------");

            sensorsLogWriter.Flush();
        }

        /// <summary>
        /// Writes the same per-hardware layout as the sensors log, without Min and Max. Each block
        /// ends with a "=" separator and an extra blank line.
        /// </summary>
        private void WriteFullLog()
        {
            if (fullLogWriter == null)
                return;

            RefreshAllHardware();

            fullLogWriter.WriteLine(
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");

            foreach (IHardware hardware in computer.Hardware)
            {
                foreach (IHardware subHardware in
                    EnumerateHardwareRecursive(hardware))
                {
                    fullLogWriter.WriteLine(
                        $"[{subHardware.HardwareType}] " +
                        $"{subHardware.Name} | {subHardware.Identifier}");

                    foreach (ISensor sensor in subHardware.Sensors)
                    {
                        if (sensor.Value.HasValue)
                        {
                            string value =
                                sensor.Value.Value.ToString("0.##");

                            switch (sensor.SensorType)
                            {
                                case SensorType.Temperature:
                                    value += " °C";
                                    break;

                                case SensorType.Voltage:
                                    value += " V";
                                    break;

                                case SensorType.Power:
                                    value += " W";
                                    break;

                                case SensorType.Clock:
                                    value += " MHz";
                                    break;

                                case SensorType.Load:
                                case SensorType.Control:
                                    value += " %";
                                    break;

                                case SensorType.Fan:
                                    value += " RPM";
                                    break;

                                case SensorType.Current:
                                    value += " A";
                                    break;
                            }

                            fullLogWriter.WriteLine(
                                $"{sensor.SensorType} | " +
                                $"{sensor.Name} | " +
                                $"{sensor.Identifier} | " +
                                $"{value}");
                        }
                    }

                    fullLogWriter.WriteLine("");
                }
            }

            fullLogWriter.WriteLine(
                "==================================================");

            fullLogWriter.WriteLine("");

            fullLogWriter.Flush();
        }
    }
}
