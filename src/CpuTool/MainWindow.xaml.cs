/*
 * Partial `MainWindow` class holding window-wide state and the theme code. It keeps fields for GPU
 * control, legacy sensor engines, overclock staging, logging writers and per-core display arrays.
 * `ApplySkin` maps an index to one of thirteen skin methods. Each skin method writes fonts, colour
 * brushes and shadow effects into the window's `Resources` under fixed `Hdt*` keys, sets the
 * `_fanGraphBrush` field, and ends with `SyncThemeResourcesToApplication`. `ApplySkin` then
 * refreshes the slide-panel gradient, updates the skin menu checks and saves the theme state.
 * `GetFanCurveSpeedForTemperature` turns a GPU temperature into a fan percentage by linear
 * interpolation over the paired curve arrays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using CpuTool;
using CpuTool.Overclock.OC;
using CpuTool.Hardware.IntelLegacy;
using CpuTool.Hardware.AmdLegacy;
using System.Windows.Threading;
using IOPath = System.IO.Path;
using LibreHardwareMonitor.Hardware;
using drawPoint = System.Drawing.Point;


namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Vendor-specific GPU controllers start null; nullable annotations mean each use must
        /// handle the case where the controller was never created.
        /// </summary>
        private NvidiaGpuControl? _nvidiaGpuControl;
        private AmdGpuControl? _amdGpuControl;
        /// <summary>
        /// Each legacy sensor engine is a nullable reference paired with a bool that starts false,
        /// so "not yet tried" and "tried" stay distinct from whether the engine itself exists.
        /// </summary>
        private IntelLegacySensorEngine? _intelLegacySensorEngine;
        private bool _intelLegacyFallbackInitAttempted = false;
        private AmdLegacySensorEngine? _amdLegacySensorEngine;
        private bool _amdLegacyFallbackInitAttempted = false;

        /// <summary>
        /// Win32 call that frees an icon handle. `SetLastError = true` lets a failed call be
        /// inspected through `Marshal.GetLastWin32Error` right after it returns.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// `_isApplyingOverclock` marks that an apply is in progress.
        /// </summary>
        private bool _isApplyingOverclock;
        /// <summary>
        /// Core, memory and power values saved before an overclock apply. They default to 0, so
        /// they mean something only while `_preApplyStateCaptured` is true.
        /// </summary>
        private int _preApplyCoreValue;
        private int _preApplyMemoryValue;
        private int _preApplyPowerValue;
        private bool _preApplyStateCaptured;

        private bool pumpSensorDetected;
        private bool caseFanSensorDetected;

        /// <summary>
        /// Null when no timed CPU stress run is active. The source can be cancelled to end a stress
        /// run early.
        /// </summary>
        private CancellationTokenSource? cpuStressDurationCts;
        private bool cpuStressIsExtreme;

        /// <summary>
        /// Starts as `None` until an overclock-capable GPU vendor is chosen.
        /// </summary>
        private OverclockGpuVendor _activeOverclockGpuVendor = OverclockGpuVendor.None;
        private bool _overclockControlsLocked;
        /// <summary>
        /// Guard flag, separate from the lock flag, for code that changes overclock controls itself
        /// rather than through user input.
        /// </summary>
        private bool _isUpdatingOverclockControls;

        /// <summary>
        /// Set by the skin methods. Every skin shown here sets it to false.
        /// </summary>
        private bool _zeroGravityLayout;
        private float packageTemp;
        private float cpuSensorLoad;
        private DispatcherTimer? wheaTimer;
        private System.Windows.Forms.NotifyIcon? trayIcon;
        /// <summary>
        /// Name of the registry value under which tray temperature sensor choices are stored.
        /// </summary>
        private const string TrayTemperatureRegistryValue = "TrayTemperatureSensors";
        private bool isAmdGpuDetected;
        private double overlayCpuLoadValue;
        private double overlayCpuClockValue;
        private double overlayCpuTempValue;
        private double overlayCpuFanValue;
        private double overlayCpuPowerValue;
        private double overlayGpuFanValue;
        private double currentCpuVoltageValue;
        private SidePanelMode activeSidePanel;
        private bool startMinimized;
        private bool otherUnknownSensorsExpanded;
        private float cpuTotalUsage;
        private bool isThrottling;
        private int throttleTickCounter;
        private DispatcherTimer? throttleTimer;
        private bool pulseState;
        /// <summary>
        /// One nullable writer per log kind. Each stays null unless that log is open, so every
        /// write must check it first.
        /// </summary>
        private StreamWriter? sensorsLogWriter;
        private StreamWriter? temperatureLogWriter;
        private StreamWriter? voltageLogWriter;
        private StreamWriter? fpsLogWriter;
        private StreamWriter? fullLogWriter;
        /// <summary>
        /// Smoothed readings kept between ticks so each update can blend with the previous value
        /// rather than jump.
        /// </summary>
        private double smoothedGpuUsage;
        private double smoothedGpuTemp;
        private float smoothedCpuUsage;
        private double smoothedCpuTemp;
        private double currentCpuClock;
        private double maxCpuClock;
        /// <summary>
        /// Per-core arrays are null until the core panel is built. The counters, bars, labels and
        /// runs are expected to share one index per core.
        /// </summary>
        private PerformanceCounter[]? cpuCounters;
        private ProgressBar[]? coreBars;
        private TextBlock[]? coreLabels;
        private System.Windows.Documents.Run[]? coreTempRuns;
        private System.Windows.Documents.Run[]? coreLoadRuns;
        private float[]? coreTemps;
        private DispatcherTimer? timer;
        private PerformanceCounter? netDownloadCounter;
        private PerformanceCounter? netUploadCounter;
        private CancellationTokenSource? token;
        private DispatcherTimer? uiTimer;
        /// <summary>
        /// `LibreHardwareMonitor` `Computer` instance used for sensor reads. It is null before
        /// sensors are set up, which `sensorsInitialized` tracks.
        /// </summary>
        private Computer? computer;
        private StackPanel? currentInfoSectionPanel;
        private bool sensorsInitialized;
        /// <summary>
        /// Previous disk byte totals, kept so the next tick can derive read and write speed from
        /// the difference.
        /// </summary>
        private double previousDiskRead;
        private double previousDiskWrite;
        private StackPanel? cpuSection;
        private StackPanel? gpuSection;
        private StackPanel? coolingSection;
        private StackPanel? motherboardSection;
        private StackPanel? voltageSection;
        private StackPanel? otherSensorsSection;
        private TextBlock? readSpeedText;
        private TextBlock? writeSpeedText;
        private TextBlock? activeTimerText;
        private bool corePanelVisible;
        private bool _isOpen;
        private bool gpuFanRpmSensorDetected;
        /// <summary>
        /// Flags for the V/F editing mode and whether the core or voltage side was edited.
        /// </summary>
        private bool _hdtexVfModeActive;
        private bool _vfCoreEdited;
        private bool _vfVoltageEdited;
        private ContextMenu? _gpuBenchmarkTestMenu;
        /// <summary>
        /// Set to skip one opening of the GPU benchmark menu.
        /// </summary>
        private bool _suppressNextGpuBenchmarkMenuOpen;
        private bool _boardFansInitialized;
        /// <summary>
        /// `_loadingBoardFanState` marks that board fan controls are being filled from saved state
        /// rather than changed by the user.
        /// </summary>
        private bool _loadingBoardFanState;

        private System.Windows.Media.ImageBrush HdtImageBrush(
    string themeName,
    string fileName,
    double opacity = 1.0)
        {
            return new System.Windows.Media.ImageBrush
            {
                ImageSource = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri(
                        $"pack://siteoforigin:,,,/Assets/Themes/{themeName}/{fileName}",
                        UriKind.Absolute)),
                Stretch = System.Windows.Media.Stretch.Fill,
                Opacity = opacity
            };
        }
        /// <summary>
        /// Applies a skin by index and persists it. The index is normalised first and stored in
        /// `currentThemeSkinIndex` before any skin method runs.
        /// </summary>
        private void ApplySkin(int skinIndex)
{
    // Values 1 to 12 keep their value. Every other value, including 0, negatives and 13 or more,
    // becomes 0. For example, 15 becomes 0, reaches the final else branch and applies CyberRed.
    currentThemeSkinIndex = skinIndex switch
    {
        1 => 1,
        2 => 2,
        3 => 3,
        4 => 4,
        5 => 5,
        6 => 6,
        7 => 7,
        8 => 8,
        9 => 9,
        10 => 10,
        11 => 11,
        12 => 12,
        _ => 0
    };

    // Each normalised index selects exactly one skin method, and CyberRed is the fallback for 0.
    if (currentThemeSkinIndex == 1)
    {
        ApplyMaxGreenSkin();
    }
    else if (currentThemeSkinIndex == 2)
    {
        ApplyBlueSteelSkin();
    }
    else if (currentThemeSkinIndex == 3)
    {
        ApplyLightPurpleSkin();
    }
    else if (currentThemeSkinIndex == 4)
    {
        ApplyDarkYellowSkin();
    }
    else if (currentThemeSkinIndex == 5)
    {
        ApplySunsetNavySkin();
    }
    else if (currentThemeSkinIndex == 6)
    {
        ApplyArcticCyanSkin();
    }
    else if (currentThemeSkinIndex == 7)
    {
        ApplyZeroGravitySkin();
    }
    else if (currentThemeSkinIndex == 8)
    {
        ApplyBlackNoirSkin();
    }
    else if (currentThemeSkinIndex == 9)
    {
        ApplyRainbowABCDSkin();
    }
    else if (currentThemeSkinIndex == 10)
    {
        ApplyYellowChameleonSkin();
    }
    else if (currentThemeSkinIndex == 11)
    {
        ApplyDreamingOfZionSkin();
    }
    else if (currentThemeSkinIndex == 12)
    {
        ApplyTitanForgeSkin();
    }
    else
    {
        ApplyCyberRedSkin();
    }

    // These three steps run after the skin method, so they see the new resources and the
    // normalised index. Saving last means the stored state reflects the skin actually applied, not
    // the raw argument.
    UpdateSlidePanelGradientBrush();
    UpdateSkinMenuChecks();
    SaveThemeState();
}

        /// <summary>
        /// Holds the normalised skin index (0 to 12) set by `ApplySkin`.
        /// </summary>
        private int currentThemeSkinIndex;
        /// <summary>
        /// Marks that saved settings are being loaded.
        /// </summary>
        private bool isLoadingSettings;

        /// <summary>
        /// Fan control starts in manual mode. `_updatingFanControlMode` guards code that changes
        /// the mode itself.
        /// </summary>
        private FanControlMode _fanControlMode = FanControlMode.Manual;
        private bool _updatingFanControlMode;

        /// <summary>
        /// Stays false until the fan curve editor has been set up once.
        /// </summary>
        private bool _fanCurveEditorInitialized = false;

        /// <summary>
        /// Piecewise-linear lookup over `_fanCurveTemperatures` and `_fanCurveSpeeds`, read as
        /// paired points. The search assumes temperatures ascend. The result is always an integer
        /// percentage between 0 and 100.
        /// </summary>
        private int GetFanCurveSpeedForTemperature(double gpuTemperatureCelsius)
        {
            // Empty or unequal-length arrays give no usable curve, so the method returns 0 rather
            // than indexing past either array.
            if (_fanCurveTemperatures.Length == 0 ||
                _fanCurveSpeeds.Length == 0 ||
                _fanCurveTemperatures.Length != _fanCurveSpeeds.Length)
            {
                return 0;
            }

            // At or below the first point, the curve is flat at the first speed. For example, 30
            // °C on a curve starting at 40 °C gives the 40 °C speed.
            if (gpuTemperatureCelsius <= _fanCurveTemperatures[0])
            {
                return Math.Clamp(_fanCurveSpeeds[0], 0, 100);
            }

            int lastIndex = _fanCurveTemperatures.Length - 1;

            // At or above the last point, the curve is flat at the last speed.
            if (gpuTemperatureCelsius >= _fanCurveTemperatures[lastIndex])
            {
                return Math.Clamp(_fanCurveSpeeds[lastIndex], 0, 100);
            }

            // Walks segments in order and stops at the first whose upper temperature is at or
            // above the input. Because the input is already strictly between the end points, that
            // segment brackets it.
            for (int pointIndex = 0; pointIndex < lastIndex; pointIndex++)
            {
                int lowerTemperature = _fanCurveTemperatures[pointIndex];
                int upperTemperature = _fanCurveTemperatures[pointIndex + 1];

                if (gpuTemperatureCelsius > upperTemperature)
                {
                    continue;
                }

                int lowerSpeed = _fanCurveSpeeds[pointIndex];
                int upperSpeed = _fanCurveSpeeds[pointIndex + 1];

                // The input is a double, so the subtraction and division are done in floating
                // point, not integer division. Example with temps [40, 60, 80] and speeds [30, 50,
                // 90] at 70 °C: segment 0 is skipped because 70 > 60. Segment 1 gives fraction (70
                // − 60) / (80 − 60) = 0.5.
                double fraction =
                    (gpuTemperatureCelsius - lowerTemperature) /
                    (upperTemperature - lowerTemperature);

                // Continuing the example: 50 + (90 − 50) × 0.5 = 70.
                double interpolatedSpeed =
                    lowerSpeed + (upperSpeed - lowerSpeed) * fraction;

                // `Math.Round` uses banker's rounding by default, so 62.5 becomes 62 and 63.5
                // becomes 64. The clamp keeps out-of-range curve speeds within 0 to 100.
                return Math.Clamp((int)Math.Round(interpolatedSpeed), 0, 100);
            }

            // Fallback after the loop, returning the clamped last speed.
            return Math.Clamp(_fanCurveSpeeds[lastIndex], 0, 100);
        }




        /// <summary>
        /// Default skin, also reached for any unmatched index. Despite their key names, the
        /// `Hdt*Red*` slots are accent colours and hold greens here. Among the skins shown, only
        /// this one writes `HdtFanGraphBrush`. The others leave whatever that key already holds.
        /// </summary>
        private void ApplyCyberRedSkin()
        {
            _zeroGravityLayout = false;

            _activeSkinName = "CyberRed";

            // Segoe UI is used for body text and Impact for section headings.
            Resources["HdtMainFont"] =
                new System.Windows.Media.FontFamily("Segoe UI");

            Resources["HdtSectionFont"] =
                new System.Windows.Media.FontFamily("Impact");

            Resources["HdtTextBrush"] =
                HdtSolid("#F0F0F0");

            Resources["HdtMutedTextBrush"] =
                HdtSolid("#A8A8A8");

            Resources["HdtValueTextBrush"] =
                HdtSolid("#8FD67A");

            Resources["HdtFanGraphBrush"] =
                HdtSolid("#A6FF00");

            // The fan graph brush is a field rather than a resource, so only code that reads
            // `_fanGraphBrush` sees this colour.
            _fanGraphBrush =
                HdtSolid("#39FF14");

            Resources["HdtRedBrush"] =
                HdtSolid("#1F6B2A");

            Resources["HdtRedDimBrush"] =
                HdtSolid("#318A27");

            Resources["HdtRedDarkBrush"] =
                HdtSolid("#183D14");

            Resources["HdtSoftBorderBrush"] =
                HdtSolid("#3A3A3A");

            Resources["HdtGraphGridBrush"] =
                HdtSolid("#282828");

            Resources["HdtMaxBoxBrush"] =
                HdtSolid("#202020");

            Resources["HdtWakeButtonBrush"] =
                HdtSolid("#39FF14");

            Resources["HdtWakeButtonBorderBrush"] =
                HdtSolid("#63FF47");

            // The window, panel, card, header and row brushes take three colour stops. The top bar
            // and button brushes pass null for the third and true as a fourth argument.
            Resources["HdtWindowBrush"] =
                CreateLinearBrush(
                    "#070707",
                    "#111111",
                    "#070707");

            Resources["HdtTopBrush"] =
                CreateLinearBrush(
                    "#222222",
                    "#0D0D0D",
                    null,
                    true);

            Resources["HdtPanelBrush"] =
                CreateLinearBrush(
                    "#1B1B1B",
                    "#111111",
                    "#181818");

            Resources["HdtCardBrush"] =
                CreateLinearBrush(
                    "#1D1D1D",
                    "#111111",
                    "#171717");

            Resources["HdtHeaderCardBrush"] =
                CreateLinearBrush(
                    "#151515",
                    "#202020",
                    "#101010");

            Resources["HdtRowBrush"] =
                CreateLinearBrush(
                    "#1A1A1A",
                    "#131313",
                    "#191919");

            Resources["HdtButtonBrush"] =
                CreateLinearBrush(
                    "#1F4A1F",
                    "#102910",
                    null,
                    true);

            Resources["HdtButtonHoverBrush"] =
                CreateLinearBrush(
                    "#163D1C",
                    "#0B2110",
                    null,
                    true);

            Resources["HdtButtonPressedBrush"] =
                CreateLinearBrush(
                    "#181818",
                    "#090909",
                    null,
                    true);

            Resources["HdtGraphBrush"] =
                HdtSolid("#111111");

            // Panel shadow is black, offset by `ShadowDepth` 2 so it falls below panels.
            Resources["HdtPanelShadow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    BlurRadius = 18,
                    ShadowDepth = 2,
                    Opacity = 0.68
                };

            // `ShadowDepth` 0 keeps the shadow centred, so it reads as a glow. The colour (31,
            // 107, 42) is the same as `#1F6B2A` in `HdtRedBrush` above.
            Resources["HdtRedGlow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            31,
                            107,
                            42),
                    BlurRadius = 16,
                    ShadowDepth = 0,
                    Opacity = 0.30
                };

            // Runs last so it sees every key written above.
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Skin that puts red accents on grey panels, with Trebuchet MS for both fonts.
        /// </summary>
        private void ApplyMaxGreenSkin()
        {
            _activeSkinName = "MaxGreen";
            _zeroGravityLayout = false;
            Resources["HdtMainFont"] =
        new System.Windows.Media.FontFamily("Trebuchet MS");

            Resources["HdtSectionFont"] =
                new System.Windows.Media.FontFamily("Trebuchet MS");

            Resources["HdtTextBrush"] =
                HdtSolid("#F2F2F2");

            Resources["HdtMutedTextBrush"] =
                HdtSolid("#A6A6A6");

            // Value text, accents, wake button and fan graph all take reds and red-oranges in this
            // skin.
            Resources["HdtValueTextBrush"] =
                HdtSolid("#FF4A4A");
            _fanGraphBrush = HdtSolid("#FF2020");

            Resources["HdtWakeButtonBrush"] =
                HdtSolid("#FF3B1F");

            Resources["HdtWakeButtonBorderBrush"] =
                HdtSolid("#FF745A");

            Resources["HdtRedBrush"] =
                HdtSolid("#D62020");

            Resources["HdtRedDimBrush"] =
                HdtSolid("#A41616");

            Resources["HdtRedDarkBrush"] =
                HdtSolid("#3A1010");

            Resources["HdtSoftBorderBrush"] =
                HdtSolid("#55555A");

            Resources["HdtGraphGridBrush"] =
                HdtSolid("#3A3A3F");

            Resources["HdtMaxBoxBrush"] =
                HdtSolid("#303034");

            Resources["HdtWindowBrush"] =
                CreateLinearBrush(
                    "#151518",
                    "#232328",
                    "#17171A");
            Resources["HdtTopBrush"] =
                CreateLinearBrush(
                    "#3A3A3F",
                    "#202024",
                    null,
                    true);

            Resources["HdtPanelBrush"] =
                CreateLinearBrush(
                    "#323237",
                    "#232327",
                    "#2D2D32");

            Resources["HdtCardBrush"] =
                CreateLinearBrush(
                    "#36363B",
                    "#252529",
                    "#303035");

            Resources["HdtHeaderCardBrush"] =
                CreateLinearBrush(
                    "#202023",
                    "#303034",
                    "#171719");

            Resources["HdtRowBrush"] =
                CreateLinearBrush(
                    "#242428",
                    "#1C1C1F",
                    "#222225");

            Resources["HdtButtonBrush"] =
                CreateLinearBrush(
                    "#37373B",
                    "#202023",
                    null,
                    true);

            // Hover brush is tinted toward red, while the normal and pressed button brushes stay
            // neutral grey.
            Resources["HdtButtonHoverBrush"] =
                CreateLinearBrush(
                    "#583030",
                    "#352020",
                    null,
                    true);

            Resources["HdtButtonPressedBrush"] =
                CreateLinearBrush(
                    "#303034",
                    "#1D1D20",
                    null,
                    true);

            Resources["HdtGraphBrush"] =
                HdtSolid("#222226");

            Resources["HdtPanelShadow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            20,
                            20,
                            22),
                    BlurRadius = 18,
                    ShadowDepth = 2,
                    Opacity = 0.72
                };

            // Glow colour (214, 32, 32) is the same as `#D62020` in `HdtRedBrush`.
            Resources["HdtRedGlow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            214,
                            32,
                            32),
                    BlurRadius = 17,
                    ShadowDepth = 0,
                    Opacity = 0.38
                };

            // Copies the finished set of theme keys once all writes are done.
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Skin with orange accents on mid-grey panels, Segoe UI for body text and Impact for
        /// headings.
        /// </summary>
        private void ApplyBlueSteelSkin()
        {
            _zeroGravityLayout = false;

            _activeSkinName = "BlueSteel";
            Resources["HdtMainFont"] =
            new System.Windows.Media.FontFamily("Segoe UI");

            Resources["HdtSectionFont"] =
                new System.Windows.Media.FontFamily("Impact");

            Resources["HdtTextBrush"] =
                HdtSolid("#F2F2F2");

            Resources["HdtMutedTextBrush"] =
                HdtSolid("#A8A8AA");

            // Orange replaces the accent colour in the value text, fan graph, wake button and
            // accent slots.
            Resources["HdtValueTextBrush"] =
                HdtSolid("#FF9A3A");
            _fanGraphBrush = HdtSolid("#FF7A00");

            Resources["HdtWakeButtonBrush"] =
                HdtSolid("#FF6A00");

            Resources["HdtWakeButtonBorderBrush"] =
                HdtSolid("#FFA24A");

            Resources["HdtRedBrush"] =
                HdtSolid("#E86F00");

            Resources["HdtRedDimBrush"] =
                HdtSolid("#A95100");

            Resources["HdtRedDarkBrush"] =
                HdtSolid("#4B2608");

            Resources["HdtSoftBorderBrush"] =
                HdtSolid("#606064");

            Resources["HdtGraphGridBrush"] =
                HdtSolid("#424247");

            Resources["HdtMaxBoxBrush"] =
                HdtSolid("#343438");

            Resources["HdtWindowBrush"] =
                CreateLinearBrush(
                    "#242427",
                    "#343439",
                    "#26262A");

            // Top bar and button brushes use the two-stop form with the extra true argument, as in
            // the other skins.
            Resources["HdtTopBrush"] =
                CreateLinearBrush(
                    "#4A4A4F",
                    "#29292D",
                    null,
                    true);

            Resources["HdtPanelBrush"] =
                CreateLinearBrush(
                    "#3B3B40",
                    "#2D2D31",
                    "#36363B");

            Resources["HdtCardBrush"] =
                CreateLinearBrush(
                    "#424247",
                    "#313136",
                    "#3A3A3F");

            Resources["HdtHeaderCardBrush"] =
                CreateLinearBrush(
                    "#35353A",
                    "#4A4A4F",
                    "#29292D");

            Resources["HdtRowBrush"] =
                CreateLinearBrush(
                    "#3A3A3F",
                    "#303034",
                    "#37373C");

            Resources["HdtButtonBrush"] =
                CreateLinearBrush(
                    "#505055",
                    "#343438",
                    null,
                    true);

            Resources["HdtButtonHoverBrush"] =
                CreateLinearBrush(
                    "#6A4A31",
                    "#42301F",
                    null,
                    true);

            Resources["HdtButtonPressedBrush"] =
                CreateLinearBrush(
                    "#38383D",
                    "#242428",
                    null,
                    true);

            Resources["HdtGraphBrush"] =
                HdtSolid("#2C2C30");

            Resources["HdtPanelShadow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            22,
                            22,
                            24),
                    BlurRadius = 18,
                    ShadowDepth = 2,
                    Opacity = 0.70
                };

            // Glow colour (255, 122, 0) is `#FF7A00`. That matches `_fanGraphBrush`, not the
            // slightly darker `#E86F00` in `HdtRedBrush`.
            Resources["HdtRedGlow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            255,
                            122,
                            0),
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.42
                };

            // Runs after all resource writes, as in every skin method.
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Skin with purple accents on near-black panels, with Candara for both fonts.
        /// </summary>
        private void ApplyLightPurpleSkin()
        {
            _activeSkinName = "LightPurple";
            _zeroGravityLayout = false;
            Resources["HdtMainFont"] =
            new System.Windows.Media.FontFamily("Candara");

            Resources["HdtSectionFont"] =
                new System.Windows.Media.FontFamily("Candara");

            Resources["HdtTextBrush"] =
                HdtSolid("#F0F0F2");

            Resources["HdtMutedTextBrush"] =
                HdtSolid("#A5A5AA");

            // Values use a soft purple, while the fan graph and wake button use a brighter
            // magenta-purple.
            Resources["HdtValueTextBrush"] =
                HdtSolid("#B08AF0");
            _fanGraphBrush = HdtSolid("#D94CFF");

            Resources["HdtRedBrush"] =
                HdtSolid("#8D62D6");

            Resources["HdtRedDimBrush"] =
                HdtSolid("#6545A0");

            Resources["HdtRedDarkBrush"] =
                HdtSolid("#2B2038");

            Resources["HdtSoftBorderBrush"] =
                HdtSolid("#48484D");

            Resources["HdtGraphGridBrush"] =
                HdtSolid("#343438");

            Resources["HdtMaxBoxBrush"] =
                HdtSolid("#29292D");

            Resources["HdtWakeButtonBrush"] =
                HdtSolid("#D94CFF");

            Resources["HdtWakeButtonBorderBrush"] =
                HdtSolid("#F08CFF");

            // Window and panel gradients are darker here than in the grey skins, for example
            // `#101012` against MaxGreen's `#151518`.
            Resources["HdtWindowBrush"] =
                CreateLinearBrush(
                    "#101012",
                    "#1B1B1E",
                    "#111113");

            Resources["HdtTopBrush"] =
                CreateLinearBrush(
                    "#303034",
                    "#171719",
                    null,
                    true);

            Resources["HdtPanelBrush"] =
                CreateLinearBrush(
                    "#27272B",
                    "#1A1A1D",
                    "#222226");

            Resources["HdtCardBrush"] =
                CreateLinearBrush(
                    "#2B2B2F",
                    "#1B1B1E",
                    "#242428");

            Resources["HdtHeaderCardBrush"] =
                CreateLinearBrush(
                    "#222225",
                    "#303034",
                    "#18181A");

            Resources["HdtRowBrush"] =
                CreateLinearBrush(
                    "#26262A",
                    "#1D1D20",
                    "#242427");

            Resources["HdtButtonBrush"] =
                CreateLinearBrush(
                    "#37373B",
                    "#202023",
                    null,
                    true);

            // Hover brush leans purple, matching the accent, while the normal and pressed brushes
            // stay neutral.
            Resources["HdtButtonHoverBrush"] =
                CreateLinearBrush(
                    "#40344F",
                    "#282031",
                    null,
                    true);

            Resources["HdtButtonPressedBrush"] =
                CreateLinearBrush(
                    "#222226",
                    "#131315",
                    null,
                    true);

            Resources["HdtGraphBrush"] =
                HdtSolid("#19191C");

            Resources["HdtPanelShadow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            22,
                            22,
                            25),
                    BlurRadius = 18,
                    ShadowDepth = 2,
                    Opacity = 0.72
                };

            // Glow colour (141, 98, 214) is the same as `#8D62D6` in `HdtRedBrush`, with a lower
            // opacity of 0.32.
            Resources["HdtRedGlow"] =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color =
                        System.Windows.Media.Color.FromRgb(
                            141,
                            98,
                            214),
                    BlurRadius = 16,
                    ShadowDepth = 0,
                    Opacity = 0.32
                };

            // Pushes the finished resources out once every key is set.
            SyncThemeResourcesToApplication();
        }
    }
}
