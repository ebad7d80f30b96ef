/*
 * Applies two of the colour skins by writing fonts, brushes and shadow effects into the window's
 * resource dictionary and then copying a fixed set of those keys to the application resources. It
 * also keeps the skin menu check marks matched to currentThemeSkinIndex. Each skin menu handler
 * calls ApplySkin with a fixed index and then RefreshDynamicSkinSections, which empties the sensor
 * and info panels and rebuilds them so new rows read the current brushes through the HdtBrush
 * properties. The rest are helpers: a WHEA scan of the System event log, a GPU memory lookup in
 * the registry, a GPU database match, shutdown cleanup in OnClosed, and building the tray
 * temperature source list whose selection is saved under the current user's registry key.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using Point = System.Windows.Point;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// _activeSkinName must be exactly "DreamingOfZion", because IsDreamingOfZionSkin compares
        /// it ordinally and case-sensitively. The fan graph colour is set twice, in the resource
        /// and in _fanGraphBrush, with different values (#7CFF3A and #39FF14). The image brushes
        /// come from the MaxGreen asset folder, and the last HdtImageBrush argument ranges from
        /// 0.94 to 1.0 by surface.
        /// </summary>
        private void ApplyDreamingOfZionSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "DreamingOfZion";
            Resources["HdtMainFont"] = new FontFamily("Consolas");
            Resources["HdtSectionFont"] = new FontFamily("Bahnschrift SemiCondensed");

            // Green-on-black palette with glowing values.
            Resources["HdtTextBrush"] = HdtSolid("#E9FFE9");
            Resources["HdtMutedTextBrush"] = HdtSolid("#86A886");
            Resources["HdtValueTextBrush"] = HdtSolid("#7CFF3A");
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#A8FF78");
            Resources["HdtFanGraphBrush"] = HdtSolid("#7CFF3A");
            _fanGraphBrush = HdtSolid("#39FF14");
            Resources["HdtRedBrush"] = HdtSolid("#4DDB26");
            Resources["HdtRedDimBrush"] = HdtSolid("#237A18");
            Resources["HdtRedDarkBrush"] = HdtSolid("#092B08");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#39FF14");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#84FF62");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#236B23");
            Resources["HdtGraphGridBrush"] = HdtSolid("#183E18");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#071607");
            Resources["HdtWindowBrush"] =
                HdtImageBrush("MaxGreen", "background_matrix_rain.png", 1.0);
            Resources["HdtTopBrush"] =
                HdtImageBrush("MaxGreen", "topbar.png", 1.0);
            Resources["HdtPanelBrush"] =
                HdtImageBrush("MaxGreen", "panel_bg.png", 0.96);
            Resources["HdtCardBrush"] =
                HdtImageBrush("MaxGreen", "card_bg.png", 0.98);
            Resources["HdtHeaderCardBrush"] =
                HdtImageBrush("MaxGreen", "card_bg.png", 0.98);
            Resources["HdtRowBrush"] =
                HdtImageBrush("MaxGreen", "row_bg.png", 0.94);
            Resources["HdtButtonBrush"] =
                HdtImageBrush("MaxGreen", "button.png", 1.0);
            Resources["HdtButtonHoverBrush"] =
                HdtImageBrush("MaxGreen", "button_hover.png", 1.0);
            Resources["HdtButtonPressedBrush"] =
                HdtImageBrush("MaxGreen", "button_pressed.png", 1.0);
            Resources["HdtGraphBrush"] =
                HdtImageBrush("MaxGreen", "graph_bg.png", 0.96);
            // ShadowDepth 2 offsets this panel shadow slightly, while the value glow below uses
            // ShadowDepth 0 so it spreads evenly around the element.
            Resources["HdtPanelShadow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(6, 35, 6),
                BlurRadius = 22,
                ShadowDepth = 2,
                Opacity = 0.82
            };
            Resources["HdtRedGlow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(124, 255, 58),
                BlurRadius = 20,
                ShadowDepth = 0,
                Opacity = 0.5
            };

            // Must run after every key above is written, or the application-level copies would
            // still hold the previous skin's values.
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Same sequence as the DreamingOfZion skin, but with its own TitanForge asset folder and
        /// 1.0 as the last HdtImageBrush argument on every surface. _fanGraphBrush and the
        /// HdtFanGraphBrush resource get the same colour here.
        /// </summary>
        private void ApplyTitanForgeSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "TitanForge";
            Resources["HdtMainFont"] = new FontFamily("Bahnschrift");
            Resources["HdtSectionFont"] = new FontFamily("Impact");

            // Dark graphite/carbon base with industrial hazard-orange accents.
            Resources["HdtTextBrush"] = HdtSolid("#F1E8DA");
            Resources["HdtMutedTextBrush"] = HdtSolid("#B7A797");
            Resources["HdtValueTextBrush"] = HdtSolid("#FFAE58");
            Resources["HdtMaxValueTextBrush"] = HdtSolid("#FFD69A");
            Resources["HdtFanGraphBrush"] = HdtSolid("#FF812B");
            _fanGraphBrush = HdtSolid("#FF812B");
            Resources["HdtRedBrush"] = HdtSolid("#D75A1E");
            Resources["HdtRedDimBrush"] = HdtSolid("#923C1C");
            Resources["HdtRedDarkBrush"] = HdtSolid("#351B13");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#FF842B");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FFC07D");
            Resources["HdtSoftBorderBrush"] = HdtSolid("#72503A");
            Resources["HdtGraphGridBrush"] = HdtSolid("#44372D");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#211C19");
            Resources["HdtWindowBrush"] =
                HdtImageBrush("TitanForge", "background.png", 1.0);
            Resources["HdtTopBrush"] =
                HdtImageBrush("TitanForge", "topbar.png", 1.0);
            Resources["HdtPanelBrush"] =
                HdtImageBrush("TitanForge", "panel.png", 1.0);
            Resources["HdtCardBrush"] =
                HdtImageBrush("TitanForge", "card.png", 1.0);
            Resources["HdtHeaderCardBrush"] =
                HdtImageBrush("TitanForge", "card.png", 1.0);
            Resources["HdtRowBrush"] =
                HdtImageBrush("TitanForge", "row.png", 1.0);
            Resources["HdtButtonBrush"] =
                HdtImageBrush("TitanForge", "button.png", 1.0);
            Resources["HdtButtonHoverBrush"] =
                HdtImageBrush("TitanForge", "button_hover.png", 1.0);
            Resources["HdtButtonPressedBrush"] =
                HdtImageBrush("TitanForge", "button_pressed.png", 1.0);
            Resources["HdtGraphBrush"] =
                HdtImageBrush("TitanForge", "graph.png", 1.0);
            // Shadow colour (60, 23, 9) is a dark brown, and the glow below uses (255, 117, 34) to
            // match the orange accents.
            Resources["HdtPanelShadow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(60, 23, 9),
                BlurRadius = 22,
                ShadowDepth = 2,
                Opacity = 0.8
            };
            Resources["HdtRedGlow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(255, 117, 34),
                BlurRadius = 19,
                ShadowDepth = 0,
                Opacity = 0.6
            };

            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Copies the listed skin keys from the window to Application.Current.Resources, so lookups
        /// that reach the application level resolve to the active skin. HdtMainFont, HdtSectionFont
        /// and HdtFanGraphBrush are not in the list, so they stay window-local.
        /// </summary>
        private void SyncThemeResourcesToApplication()
        {
            string[] names =
            {
                "HdtTextBrush",
                "HdtMutedTextBrush",
                "HdtValueTextBrush",
                "HdtMaxValueTextBrush",
                "HdtWakeButtonBrush",
                "HdtWakeButtonBorderBrush",
                "HdtRedBrush",
                "HdtRedDimBrush",
                "HdtRedDarkBrush",
                "HdtSoftBorderBrush",
                "HdtGraphGridBrush",
                "HdtMaxBoxBrush",
                "HdtWindowBrush",
                "HdtTopBrush",
                "HdtPanelBrush",
                "HdtCardBrush",
                "HdtHeaderCardBrush",
                "HdtRowBrush",
                "HdtButtonBrush",
                "HdtButtonHoverBrush",
                "HdtButtonPressedBrush",
                "HdtGraphBrush",
                "HdtPanelShadow",
                "HdtRedGlow"
            };

            foreach (string name in names)
            {
                // A key the current skin did not set is skipped rather than removed, so the
                // application keeps whatever value an earlier skin wrote for it.
                if (Resources.Contains(name))
                    Application.Current.Resources[name] = Resources[name];
            }
        }

        /// <summary>
        /// Builds a two- or three-stop gradient from colour strings parsed by ColorConverter, which
        /// throws on a string it cannot parse. The default axis runs diagonally from top-left to
        /// bottom-right, and vertical runs from top to bottom. For example ("#000000", "#FFFFFF",
        /// null) gives stops at 0.0 and 1.0, while a third colour moves the second stop to 0.55.
        /// </summary>
        private LinearGradientBrush CreateLinearBrush(
            string first,
            string second,
            string third,
            bool vertical = false)
        {
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = vertical ? new Point(0, 1) : new Point(1, 1)
            };
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(first), 0.0));
            if (third == null)
            {
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(second), 1.0));
            }
            else
            {
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(second), 0.55));
                brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(third), 1.0));
            }
            return brush;
        }

        /// <summary>
        /// The indices 0 to 12 here must match the ones the click handlers pass to ApplySkin, or
        /// the wrong item would show as checked. The first eight items are generated fields that
        /// may still be null early on, hence the null checks.
        /// </summary>
        private void UpdateSkinMenuChecks()
        {
            if (CyberRedSkinMenuItem != null)
                CyberRedSkinMenuItem.IsChecked = currentThemeSkinIndex == 0;
            if (MaxGreenSkinMenuItem != null)
                MaxGreenSkinMenuItem.IsChecked = currentThemeSkinIndex == 1;
            if (BlueSteelSkinMenuItem != null)
                BlueSteelSkinMenuItem.IsChecked = currentThemeSkinIndex == 2;
            if (LightPurpleSkinMenuItem != null)
                LightPurpleSkinMenuItem.IsChecked = currentThemeSkinIndex == 3;
            if (DarkYellowSkinMenuItem != null)
                DarkYellowSkinMenuItem.IsChecked = currentThemeSkinIndex == 4;
            if (SunsetNavySkinMenuItem != null)
                SunsetNavySkinMenuItem.IsChecked = currentThemeSkinIndex == 5;
            if (ArcticCyanSkinMenuItem != null)
                ArcticCyanSkinMenuItem.IsChecked = currentThemeSkinIndex == 6;
            if (ZeroGravitySkinMenuItem != null)
                ZeroGravitySkinMenuItem.IsChecked = currentThemeSkinIndex == 7;
            // The last five items are looked up by name, and FindName returns null for a name that
            // is not registered, so the pattern match simply skips them.
            if (FindName("BlackNoirSkinMenuItem") is MenuItem black)
                black.IsChecked = currentThemeSkinIndex == 8;
            if (FindName("RainbowABCDSkinMenuItem") is MenuItem rainbow)
                rainbow.IsChecked = currentThemeSkinIndex == 9;
            if (FindName("YellowChameleonSkinMenuItem") is MenuItem chameleon)
                chameleon.IsChecked = currentThemeSkinIndex == 10;
            if (FindName("DreamingOfZionSkinMenuItem") is MenuItem zion)
                zion.IsChecked = currentThemeSkinIndex == 11;
            if (FindName("TitanForgeSkinMenuItem") is MenuItem titanForge)
                titanForge.IsChecked = currentThemeSkinIndex == 12;
        }

        private void CyberRedSkin_Click(object sender, RoutedEventArgs e)
        {
            // The skin is applied before the refresh so the rebuilt rows pick up the new
            // resources. Every handler below follows the same order with its own index.
            ApplySkin(0);
            RefreshDynamicSkinSections();
        }

        private void MaxGreenSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(1);
            RefreshDynamicSkinSections();
        }

        private void BlueSteelSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(2);
            RefreshDynamicSkinSections();
        }

        private void LightPurpleSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(3);
            RefreshDynamicSkinSections();
        }

        private void DarkYellowSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(4);
            RefreshDynamicSkinSections();
        }

        private void SunsetNavySkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(5);
            RefreshDynamicSkinSections();
        }

        private void ArcticCyanSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(6);
            RefreshDynamicSkinSections();
        }

        private void ZeroGravitySkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(7);
            RefreshDynamicSkinSections();
        }

        private void BlackNoirSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(8);
            RefreshDynamicSkinSections();
        }

        private void RainbowABCDSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(9);
            RefreshDynamicSkinSections();
        }

        private void YellowChameleonSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(10);
            RefreshDynamicSkinSections();
        }

        private void DreamingOfZionSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(11);
            RefreshDynamicSkinSections();
        }

        private void TitanForgeSkin_Click(object sender, RoutedEventArgs e)
        {
            ApplySkin(12);
            RefreshDynamicSkinSections();
        }

        /// <summary>
        /// Tears down all generated sensor and info UI and rebuilds it, because rows built earlier
        /// hold brush instances from the previous skin. The panels, the lookup dictionaries,
        /// currentInfoSectionPanel and sensorsInitialized are all reset first, so
        /// InitSensorSections and LoadSystemInformation start from an empty state.
        /// UpdateTemperatures then fills the new rows with values. Any exception is swallowed, so a
        /// failure midway leaves whatever had been rebuilt up to that point.
        /// </summary>
        private void RefreshDynamicSkinSections()
        {
            try
            {
                SensorsPanel.Children.Clear();
                SystemInfoPanel.Children.Clear();
                currentInfoSectionPanel = null;
                sensorValues.Clear();
                infoValues.Clear();
                sensorsInitialized = false;

                InitSensorSections();
                LoadSystemInformation();
                UpdateTemperatures();
            }
            catch
            {
            }
        }

        // Prefer the skin-defined XAML resources over the old hardcoded colors.
        private Brush HdtBrush(string key, Brush fallback = null!)
        {
            try
            {
                // TryFindResource on the window already falls through to application resources.
                // The second lookup is an explicit repeat of that, and when both miss, the
                // fallback is returned. The fallback defaults to null, so callers that omit it can
                // get null.
                if (TryFindResource(key) is Brush local)
                    return local;

                if (Application.Current.TryFindResource(key) is Brush global)
                    return global;
            }
            catch
            {
            }

            return fallback;
        }

        private SolidColorBrush HdtSolid(string hex)
        {
            // Returns a new brush on every call. Because fallback arguments are evaluated before
            // HdtBrush runs, each property below allocates its fallback even when the skin
            // supplies the key.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// The colour of a skin brush as XAML text (#AARRGGBB), for templates that are parsed from
        /// strings. A brush that is not a single colour gives transparent.
        /// </summary>
        private string HdtColorHex(string key)
        {
            // Color.ToString yields #AARRGGBB. For example an opaque green gives "#FF7CFF3A",
            // while an image or gradient brush, or a missing key, gives "#00FFFFFF".
            return HdtBrush(key, Brushes.Transparent) is SolidColorBrush solid
                ? solid.Color.ToString()
                : Colors.Transparent.ToString();
        }

        /// <summary>
        /// These properties are computed on every access, so they always reflect the skin applied
        /// most recently. The hex values are used only when no resource exists under the key.
        /// </summary>
        private Brush HdtPanelBrush => HdtBrush("HdtPanelBrush", HdtSolid("#151717"));
        private Brush HdtCardBrush => HdtBrush("HdtCardBrush", HdtSolid("#121212"));
        private Brush HdtRowBrush => HdtBrush("HdtRowBrush", HdtSolid("#151515"));
        private Brush HdtTextBrush => HdtBrush("HdtTextBrush", Brushes.White);
        private Brush HdtMutedTextBrush => HdtBrush("HdtMutedTextBrush", HdtSolid("#B8B8B8"));
        private Brush HdtValueBrush => HdtBrush("HdtValueTextBrush", HdtSolid("#FFAAA0"));
        /// <summary>
        /// Skin checks compare _activeSkinName ordinally, so the names set by the Apply methods
        /// must match these literals exactly, including case.
        /// </summary>
        private bool IsBlackNoirSkin => string.Equals(_activeSkinName, "BlackNoir", StringComparison.Ordinal);
        private bool IsRainbowABCDSkin => string.Equals(_activeSkinName, "RainbowABCD", StringComparison.Ordinal);
        private bool IsYellowChameleonSkin => string.Equals(_activeSkinName, "YellowChameleon", StringComparison.Ordinal);
        private bool IsDreamingOfZionSkin => string.Equals(_activeSkinName, "DreamingOfZion", StringComparison.Ordinal);
        private Brush YellowChameleonValueBrush => HdtBrush("HdtValueTextBrush", HdtSolid("#FFD45A"));
        private Brush YellowChameleonMaxBrush => HdtBrush("HdtMaxValueTextBrush", HdtSolid("#FF6A3D"));
        private Brush RainbowValueBrush => HdtBrush("HdtValueTextBrush", HdtSolid("#7CFFEA"));
        private Brush RainbowMaxBrush => HdtBrush("HdtMaxValueTextBrush", HdtSolid("#FF8BEA"));
        private Brush BlackNoirMaxBrush => HdtBrush("HdtMaxValueTextBrush", HdtSolid("#A8A8A8"));
        private Brush HdtRedBrush => HdtBrush("HdtRedBrush", HdtSolid("#FF3030"));
        private Brush HdtRedDimBrush => HdtBrush("HdtRedDimBrush", HdtSolid("#882222"));
        private Brush HdtSoftBorderBrush => HdtBrush("HdtSoftBorderBrush", HdtSolid("#343434"));
        private Brush HdtMaxBoxBrush => HdtBrush("HdtMaxBoxBrush", HdtSolid("#201414"));
        /// <summary>
        /// Unlike the brushes, the effects have no fallback and return null when the skin did not
        /// define the key.
        /// </summary>
        private Effect HdtRedGlowEffect => TryFindResource("HdtRedGlow") as Effect;
        private Effect HdtPanelShadowEffect()
        {
            return TryFindResource("HdtPanelShadow") as Effect;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Any other title, including "gpu", gets the same
        /// hexagon glyph as "GPU".
        /// </summary>
        private string GetSectionIcon(string title)
        {
            switch (title)
            {
                case "CPU": return "▣";
                case "GPU": return "⬡";
                case "Cooling": return "✤";
                case "Motherboard": return "▧";
                case "Voltages": return "⚡";
                default: return "⬡";
            }
        }

        /// <summary>
        /// Walks the System log from newest to oldest and returns true for the most recent
        /// WHEA-Logger entry at or after since, with its time, ID and message in error. The scan
        /// stops at the first older entry, which relies on the log being in time order. A false
        /// result has an empty error when nothing was found, or the exception text when the log
        /// could not be read, so callers must check error to tell these cases apart.
        /// </summary>
        private bool CheckWheaErrorsSince(DateTime since, out string error)
        {
            error = "";

            try
            {
                using (EventLog log = new EventLog("System"))
                {
                    // Counting down from the last index reads the newest entries first, which is
                    // what makes the break below correct.
                    for (int i = log.Entries.Count - 1; i >= 0; i--)
                    {
                        EventLogEntry entry = log.Entries[i];
                        if (entry.TimeGenerated < since)
                            break;

                        if (!entry.Source.Equals("WHEA-Logger", StringComparison.OrdinalIgnoreCase))
                            continue;

                        error =
                            "WHEA hardware error detected.\n\n" +
                            $"Time: {entry.TimeGenerated}\n" +
                            $"Event ID: {entry.InstanceId}\n\n" +
                            entry.Message;

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                error = "Cannot read Windows Event Log:\n" + ex.Message;
            }

            return false;
        }

        public double GpuLoadValue => gpuLoadValue;
        public double GpuCoreTempValue => gpuCoreTempValue;
        public string GpuFanRpm => gpuFanRpm;
        public double GpuPowerValue => gpuPowerValue;
        public string GpuCoreClock => gpuCoreClock;
        public string GpuMemClock => gpuMemClock;
        public double OverlayCpuLoadValue => overlayCpuLoadValue;
        public double OverlayCpuTempValue => overlayCpuTempValue;
        public double OverlayCpuFanValue => overlayCpuFanValue;
        public double OverlayCpuPowerValue => overlayCpuPowerValue;
        public double OverlayCpuClockValue => overlayCpuClockValue;

        /// <summary>
        /// Scans the subkeys of the device class key under HKLM for one whose MatchingDeviceId is
        /// contained in the given PnP device ID. Backslashes are removed and case is lowered before
        /// comparing: for example, "PCI\VEN_X&amp;DEV_Y\4&amp;1" becomes "pcivenx&amp;devy4&amp;1",
        /// which contains "pcivenx&amp;devy". Any failure, including a null pnpDeviceId once a
        /// subkey has a MatchingDeviceId, ends as "Unknown".
        /// </summary>
        private string GetGpuMemoryFromRegistry(string pnpDeviceId)
        {
            try
            {
                using (RegistryKey root =
                    Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (root == null)
                        return "Unknown";

                    foreach (string subName in root.GetSubKeyNames())
                    {
                        using (RegistryKey sub = root.OpenSubKey(subName))
                        {
                            string matching =
                                sub?.GetValue("MatchingDeviceId")?.ToString();

                            if (string.IsNullOrWhiteSpace(matching))
                                continue;

                            string normalizedPnp =
                                pnpDeviceId.Replace("\\", "").ToLower();

                            string normalizedMatching =
                                matching.Replace("\\", "").ToLower();

                            if (!normalizedPnp.Contains(normalizedMatching))
                                continue;

                            object mem =
                                sub.GetValue("HardwareInformation.qwMemorySize");

                            // Only a QWORD value unboxes to long. A matching subkey whose size is
                            // stored as another type does not return, and the search moves on to
                            // the next subkey.
                            if (mem is long memory64)
                            {
                                // The value is converted from bytes to GiB and rounded by the "0"
                                // format, so 8589934592 becomes "8 GB" and 12884901888 becomes "12
                                // GB".
                                double gb =
                                    memory64 / 1024.0 / 1024 / 1024;

                                return $"{gb:0} GB";
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return "Unknown";
        }

        /// <summary>
        /// Closes every other application window before this one finishes closing. ToList takes a
        /// snapshot because closing a window changes Application.Current.Windows, and each Close is
        /// wrapped in its own try so one failure does not stop the rest. The timer is stopped
        /// before the log writers are disposed, and each writer and GPU control is set to null
        /// after disposal. The hardware monitor is closed, the tray icons are released, and
        /// base.OnClosed runs last.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (Application.Current != null)
            {
                foreach (Window window in Application.Current.Windows.OfType<Window>()
                             .Where(window => !ReferenceEquals(window, this))
                             .ToList())
                {
                    try
                    {
                        window.Close();
                    }
                    catch
                    {
                    }
                }
            }

            loggingTimer.Stop();
            sensorsLogWriter?.Dispose();
            sensorsLogWriter = null;
            temperatureLogWriter?.Dispose();
            temperatureLogWriter = null;
            voltageLogWriter?.Dispose();
            voltageLogWriter = null;
            fullLogWriter?.Dispose();
            fullLogWriter = null;
            _nvidiaGpuControl?.Dispose();
            _nvidiaGpuControl = null;
            _amdGpuControl?.Dispose();
            _amdGpuControl = null;
            _activeOverclockGpuVendor = OverclockGpuVendor.None;
            computer?.Close();
            DisposeTrayTemperatureIcons();
            DisposeTrayIcon();

            base.OnClosed(e);
        }

        /// <summary>
        /// Returns null for a blank name. Otherwise it runs two passes over gpuDatabase after
        /// NormalizeGpuName: an exact match first, then the first entry whose normalized name is a
        /// substring of the target. If the target contains several entry names and none matches
        /// exactly, the enumeration order of the dictionary decides which entry is returned.
        /// </summary>
        private GpuDbEntry FindGpuInDatabase(string gpuName)
        {
            if (string.IsNullOrWhiteSpace(gpuName))
                return null;

            string target = NormalizeGpuName(gpuName);

            // Exact normalized match first
            GpuDbEntry exact = gpuDatabase.Values.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.name) &&
                NormalizeGpuName(x.name) == target);

            if (exact != null)
                return exact;

            // Fallback contains-match
            return gpuDatabase.Values.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.name) &&
                target.Contains(NormalizeGpuName(x.name)));
        }

        private void TrayTemperatureView_Click(object sender, RoutedEventArgs e)
        {
            ShowTrayTemperatureWindow();
        }

        /// <summary>
        /// The set is cleared before reading, so a missing key, a missing value or an exception
        /// leaves an empty selection. Entries are split on CR or LF with empty entries dropped,
        /// which matches the "\n" join used when saving.
        /// </summary>
        private void LoadTrayTemperatureSelection()
        {
            selectedTrayTemperatureSensors.Clear();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\HDTeX", false))
                {
                    string raw = key?.GetValue(TrayTemperatureRegistryValue, "")?.ToString() ?? "";
                    foreach (string item in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        selectedTrayTemperatureSensors.Add(item.Trim());
                }
            }
            catch
            {
            }
        }

        private void SaveTrayTemperatureSelection()
        {
            try
            {
                // CreateSubKey opens the key or creates it if it is missing. Write failures are
                // ignored, so the selection is then kept only in memory.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\HDTeX"))
                {
                    key.SetValue(
                        TrayTemperatureRegistryValue,
                        string.Join("\n", selectedTrayTemperatureSensors),
                        RegistryValueKind.String);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts a temperature sensor only when its current value is within (0, 150] and its name
        /// contains none of the limit-style words, case-insensitively. The explicit NaN test is
        /// needed because NaN fails both comparisons before it and would otherwise pass. For
        /// example, 45.0 is accepted, and 0 or 160 is rejected.
        /// </summary>
        private static bool IsUsableTrayTemperatureSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature || !sensor.Value.HasValue)
                return false;

            double value = sensor.Value.Value;
            if (value <= 0 || value > 150 || double.IsNaN(value))
                return false;

            string name = sensor.Name.ToLowerInvariant();
            return !name.Contains("critical") &&
                   !name.Contains("warning") &&
                   !name.Contains("limit") &&
                   !name.Contains("threshold") &&
                   !name.Contains("maximum");
        }

        /// <summary>
        /// The four CPU and GPU sources are always listed, and each reader returns null while its
        /// cached field is negative. Each storage device then adds at most one source for its best
        /// usable sensor. If computer is null, the method returns only the four fixed entries in
        /// insertion order, with no TrayLabel set. Otherwise the list is sorted by group and then
        /// by label, and the short tray labels are assigned.
        /// </summary>
        private List<TrayTemperatureSource> GetAvailableTrayTemperatureSources()
        {
            List<TrayTemperatureSource> result = new List<TrayTemperatureSource>();
            HashSet<string> usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string key, string label, Func<double?> read)
            {
                // Pinned sensors are kept as stable presets even when they read nothing on this machine.
                result.Add(new TrayTemperatureSource { Key = key, Label = label, ReadValue = read });
                usedKeys.Add(key);
            }

            Add("cpu:temperature", "CPU Temperature", () => packageTemp >= 0 ? packageTemp : null);
            Add("gpu:core", "GPU Core Temperature", () => gpuCoreTempValue >= 0 ? gpuCoreTempValue : null);
            Add("gpu:memory", "GPU Memory Temperature", () => gpuMemTempValue >= 0 ? gpuMemTempValue : null);
            Add("gpu:hotspot", "GPU Hot Spot", () => gpuHotSpotTempValue >= 0 ? gpuHotSpotTempValue : null);

            if (computer == null)
                return result;

            foreach (IHardware hardware in computer.Hardware)
            {
                if (hardware.HardwareType != HardwareType.Storage)
                    continue;

                // Storage sources are keyed by hardware identifier.
                ISensor candidate = EnumerateSensorsRecursive(hardware)
                    .Where(IsUsableTrayTemperatureSensor)
                    .OrderByDescending(sensor =>
                    {
                        string name = sensor.Name.ToLowerInvariant();
                        // These common whole-drive sensor names score 10 and every other name
                        // scores 0. OrderByDescending is stable, so ties keep the sensor
                        // enumeration order and the first one is taken.
                        if (name == "composite temperature" ||
                            name == "composite" ||
                            name == "drive temperature" ||
                            name == "temperature")
                        {
                            return 10;
                        }
                        return 0;
                    })
                    .FirstOrDefault();

                if (candidate != null)
                {
                    // The reader lambda reads the live sensor's Value each time it is called, so
                    // it reflects the latest hardware update rather than the value seen here.
                    ISensor capturedSensor = candidate;
                    string hardwareKey = hardware.Identifier.ToString();
                    Add(
                        "storage:" + hardwareKey,
                        "Disk — " + hardware.Name,
                        () => capturedSensor.Value.HasValue ? (double?)capturedSensor.Value.Value : null);
                }
            }

            // Disk labels are assigned after sorting, across all storage devices.
            List<TrayTemperatureSource> ordered = result
                .OrderBy(source => GetTrayTemperatureSortOrder(source.Key))
                .ThenBy(source => source.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Disk numbers follow the label sort across all storage devices. For example, "Disk —
            // A" and "Disk — B" become D1 and D2 whatever order the hardware was listed in.
            int diskNumber = 0;
            foreach (TrayTemperatureSource source in ordered)
            {
                if (source.Key.Equals("cpu:temperature", StringComparison.OrdinalIgnoreCase))
                    source.TrayLabel = "CPU";
                else if (source.Key.Equals("gpu:core", StringComparison.OrdinalIgnoreCase))
                    source.TrayLabel = "GPU";
                else if (source.Key.Equals("gpu:memory", StringComparison.OrdinalIgnoreCase))
                    source.TrayLabel = "MEM";
                else if (source.Key.Equals("gpu:hotspot", StringComparison.OrdinalIgnoreCase))
                    source.TrayLabel = "HOT";
                else if (source.Key.StartsWith("storage:", StringComparison.OrdinalIgnoreCase))
                {
                    diskNumber++;
                    source.TrayLabel = "D" + diskNumber;
                }
            }

            return ordered;
        }

        /// <summary>
        /// Gives the group rank used for sorting: CPU is 0, GPU is 1, storage is 2, and any other
        /// prefix is 3. The comparison ignores case.
        /// </summary>
        private static int GetTrayTemperatureSortOrder(string key)
        {
            if (key.StartsWith("cpu:", StringComparison.OrdinalIgnoreCase)) return 0;
            if (key.StartsWith("gpu:", StringComparison.OrdinalIgnoreCase)) return 1;
            if (key.StartsWith("storage:", StringComparison.OrdinalIgnoreCase)) return 2;
            return 3;
        }
    }
}
