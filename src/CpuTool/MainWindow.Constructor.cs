/*
 * Builds the main monitoring window. The constructor wires the UI handlers, creates a
 * LibreHardwareMonitor Computer with every sensor category enabled, and sets up a
 * notification-area icon with Open and Exit commands. It then loads saved state and starts
 * monitoring. The reading fields declared here are read back every second by the graph timer. That
 * timer smooths CPU and GPU load and temperature, keeps 60-sample histories, and redraws the line
 * graphs and radial gauges. The brush helpers map temperatures, wattages and rail voltages to
 * colour tiers, except under three skins that force one fixed brush. Closing stops the board fan
 * timer, saves fan state and puts the board fans back on automatic control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Security.Principal;
using System.Text.Json;
using CpuTool.Overclock.FanControl;
using CpuTool.Overclock.Safety;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Icon = System.Drawing.Icon;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        private Dictionary<string, double> maxSensorValues = new Dictionary<string, double>();
        private Dictionary<string, double> infoMaxValues = new Dictionary<string, double>();
        private Dictionary<string, double> gpuInfoMax = new Dictionary<string, double>();
        private string gpuTotalVram = "";
        private string caseFanPercent = "N/A";

        private readonly DispatcherTimer stressTimer = new DispatcherTimer();
        private readonly Stopwatch stressStopwatch = new Stopwatch();
        private readonly CpuStressEngine cpuStressEngine = new CpuStressEngine();
        private readonly OverclockConflictDetector _overclockConflictDetector = new OverclockConflictDetector();
        /// <summary>
        /// Field initialisers run before the constructor body, so this saved session state is
        /// loaded before InitializeComponent and before any control exists.
        /// </summary>
        private readonly OverclockSessionState _overclockSessionState = OverclockSessionState.Load();

        /// <summary>
        /// This array and the speed array below are parallel: index i pairs a temperature in °C
        /// with a fan percentage, for example 60 °C with 55 % and 90 °C with 100 %. Both must keep
        /// the same length of seven points.
        /// </summary>
        private readonly int[] _fanCurveTemperatures = { 30, 40, 50, 60, 70, 80, 90 };
        private readonly int[] _fanCurveSpeeds = { 20, 30, 40, 55, 70, 85, 100 };
        /// <summary>
        /// Like the session state above, this loads during field initialisation, ahead of every
        /// constructor step.
        /// </summary>
        private readonly FanControlState _fanControlState = FanControlState.Load();
        /// <summary>
        /// Starts at -1, a value no speed in the curve can equal.
        /// </summary>
        private int _lastAppliedFanCurveSpeed = -1;
        private readonly List<Ellipse> _fanCurvePointElements = new List<Ellipse>();
        private readonly List<TextBlock> _fanCurveValueLabels = new List<TextBlock>();
        private readonly List<Line> _fanCurveVerticalGridLines = new List<Line>();
        private readonly List<TextBlock> _fanCurveTemperatureLabels = new List<TextBlock>();
        /// <summary>
        /// Not readonly, so it can be replaced at run time. GraphTimer_Tick draws every radial
        /// gauge and the manual fan mode label with whatever brush this holds when the tick runs.
        /// </summary>
        private Brush _fanGraphBrush = new SolidColorBrush(Color.FromRgb(166, 255, 0));
        /// <summary>
        /// Starts at -1, which is not a valid index into the curve point list.
        /// </summary>
        private int _draggedFanCurvePointIndex = -1;

        private string _activeSkinName = "CyberRed";
        private string currentTransparencyLevel = "Medium";
        private string overlayGpuName = "GPU";
        private string overlayCpuName = "CPU";
        /// <summary>
        /// A folder under the user's roaming application data directory. Only the path is built
        /// here; nothing creates the folder at this point.
        /// </summary>
        private readonly string overlaySettingsPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HDT");

        /// <summary>
        /// The tray sets and dictionaries all compare keys case-insensitively, so sensor names that
        /// differ only in letter case share one entry.
        /// </summary>
        private readonly HashSet<string> selectedTrayTemperatureSensors =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WinForms.NotifyIcon> trayTemperatureIcons =
            new Dictionary<string, WinForms.NotifyIcon>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Icon> trayTemperatureDrawingIcons =
            new Dictionary<string, Icon>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> trayTemperatureLastRoundedValues =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at DateTime.MinValue, the earliest representable time.
        /// </summary>
        private DateTime lastTrayTemperatureRefresh = DateTime.MinValue;

        private DateTime statsStartTime = DateTime.MinValue;
        private string currentProcessName = "";
        private DateTime lastValid3DFrameTime = DateTime.MinValue;
        private DateTime detected3DProcessSince = DateTime.MinValue;

        private Dictionary<string, GpuDbEntry> gpuDatabase = new Dictionary<string, GpuDbEntry>();

        /// <summary>
        /// Maps GPU display labels to the unit suffix shown after their values.
        /// </summary>
        private readonly Dictionary<string, string> units = new Dictionary<string, string>
        {
            { "GPU Load", "%" },
            { "GPU Core Temp", "°C" },
            { "GPU Memory Temp", "°C" },
            { "GPU Power", "W" },
            { "Core Clock", "MHz" },
            { "Memory Clock", "MHz" }
        };

        /// <summary>
        /// The interval and Tick handler are set in the constructor, but the timer is not started
        /// there.
        /// </summary>
        private DispatcherTimer loggingTimer = new DispatcherTimer();

        private readonly Brush throttleBrightBrush = new SolidColorBrush(Color.FromRgb(255, 80, 80));
        private readonly Brush throttleDarkBrush = new SolidColorBrush(Color.FromRgb(180, 0, 0));

        private string packageTempText = "N/A";

        /// <summary>
        /// GraphTimer_Tick appends one smoothed sample per tick and drops the oldest once a list
        /// passes 60 entries. With its one-second interval, each list covers about the last minute.
        /// </summary>
        private List<double> cpuUsageHistory = new List<double>();
        private List<double> cpuTempHistory = new List<double>();

        private readonly List<double> gpuUsageHistory = new List<double>();
        private readonly List<double> gpuTempHistory = new List<double>();

        /// <summary>
        /// Filled and trimmed to 60 samples by GraphTimer_Tick alongside the load and temperature
        /// histories.
        /// </summary>
        private readonly List<double> cpuFanHistory = new List<double>();
        private readonly List<double> gpuFanHistory = new List<double>();

        private readonly Brush fanGraphBlueBrush = new SolidColorBrush(Color.FromRgb(30, 144, 255));

        private DispatcherTimer graphTimer = new DispatcherTimer();

        private Random random = new Random();

        private string gpuLoad = "0 %";
        private string gpuCoreTemp = "N/A";
        private string gpuMemTemp = "N/A";

        /// <summary>
        /// Each numeric twin of a display string starts at -1. GraphTimer_Tick treats a GPU
        /// temperature of zero or below as no reading and raises a negative load to 0.
        /// </summary>
        private double gpuLoadValue = -1;
        private double gpuCoreTempValue = -1;
        private double gpuMemTempValue = -1;

        private string gpuHotSpotTemp = "N/A";
        private double gpuHotSpotTempValue = -1;

        private string gpuCoreClock = "";
        private string gpuMemClock = "";
        private string gpuPower = "N/A";
        private double gpuPowerValue = -1;
        private string gpuVoltage = "N/A";

        private string ssdTemp = "N/A";
        private double ssdTempValue = -1;

        private readonly List<StorageUiBinding> storageUiBindings = new List<StorageUiBinding>();

        private string networkAdapterName = "";
        private string networkMac = "";
        private string networkDownload = "0 B/s";
        private string networkUpload = "0 B/s";

        private Stopwatch globalWatch = new Stopwatch();
        private readonly FullHardwareUpdateVisitor fullHardwareUpdateVisitor = new FullHardwareUpdateVisitor();

        /// <summary>
        /// For each sensor key, holds the TextBlock that shows the current value and the one that
        /// shows the maximum.
        /// </summary>
        private Dictionary<string, (TextBlock ValueText, TextBlock MaxText)> sensorValues =
            new Dictionary<string, (TextBlock, TextBlock)>();

        private Dictionary<string, TextBlock> sensorMaxValues = new Dictionary<string, TextBlock>();

        private Dictionary<string, (TextBlock valueText, TextBlock maxText)> infoValues =
            new Dictionary<string, (TextBlock, TextBlock)>();

        private DateTime previousDiskTime = DateTime.Now;

        private string currentReadSpeed = "0.0 MB/s";
        private string currentWriteSpeed = "0.0 MB/s";

        /// <summary>
        /// One DispatcherTimer per button, keyed by the button instance.
        /// </summary>
        private readonly Dictionary<Button, DispatcherTimer> pulseTimers =
            new Dictionary<Button, DispatcherTimer>();

        private readonly Brush DarkGrayBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90));
        private readonly Brush LightGrayBrush = new SolidColorBrush(Color.FromRgb(190, 190, 190));

        private readonly Brush DarkRedBrush = new SolidColorBrush(Color.FromRgb(211, 47, 47));
        private readonly Brush LightRedBrush = new SolidColorBrush(Color.FromRgb(255, 90, 90));

        private string cpuFanPercent = "0 %";
        private string cpuFanRpm = "0 RPM";

        private string gpuFanPercent = "0 %";
        private string gpuFanRpm = "0 RPM";

        private string pumpPercent = "0 %";
        private string pumpRpm = "0 RPM";

        private string caseFanRpm = "0 RPM";
        /// <summary>
        /// Six flags, all selected by default.
        /// </summary>
        private readonly bool[] _gpuBenchmarkTestSelection = { true, true, true, true, true, true };

        private readonly List<BoardFanChannel> _boardFanChannels = new List<BoardFanChannel>();
        /// <summary>
        /// Ticks once per second. It is stopped first in the Closing handler.
        /// </summary>
        private readonly DispatcherTimer _boardFanTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        /// <summary>
        /// Keyed case-insensitively, so channel names that differ only in letter case map to one
        /// saved state.
        /// </summary>
        private Dictionary<string, BoardFanSavedState> _savedBoardFanStates =
            new Dictionary<string, BoardFanSavedState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The steps below run in a fixed order. Controls exist only after InitializeComponent,
        /// theme state is loaded before ApplySkin reads currentThemeSkinIndex, and the hardware
        /// Computer is opened before the sensor sections, CPU info and monitoring are initialised.
        /// </summary>
        public MainWindow()
        {
            // Sets the working directory to the executable's folder, so any relative path used
            // later resolves there rather than in the folder the program was launched from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            InitializeComponent();

            // Marks the core clock as user-edited only when the change is not a programmatic
            // update and the box has keyboard focus. Code that writes the box while
            // _isUpdatingOverclockControls is set therefore does not mark an edit.
            CoreClockInputTextBox.TextChanged += (_, _) =>
            {
                if (!_isUpdatingOverclockControls && CoreClockInputTextBox.IsKeyboardFocusWithin)
                {
                    _vfCoreEdited = true;
                }
            };

            // Same rule as the core clock box: only focused, non-programmatic changes mark the
            // voltage as edited.
            VoltageInputTextBox.TextChanged += (_, _) =>
            {
                if (!_isUpdatingOverclockControls && VoltageInputTextBox.IsKeyboardFocusWithin)
                {
                    _vfVoltageEdited = true;
                }
            };

            Closing += (_, _) =>
            {
                // The timer is stopped before the fan state is saved and handed back, so it stops
                // ticking once the window closes.
                _boardFanTimer.Stop();
                // Runs before RestoreBoardFansAuto, so the saved state is captured before the fans
                // are switched back to automatic control.
                SaveBoardFanStates();
                RestoreBoardFansAuto();
            };

            AdjustWindowToScreen();
            // Button sizing depends on the real window height, so it is redone on Loaded and on
            // every resize instead of only once here.
            Loaded += (_, __) => AdjustSideButtonsToWindowHeight();
            SizeChanged += (_, __) => AdjustSideButtonsToWindowHeight();

            // The slider ranges from 0 up to the logical processor count. Its default is 4, or the
            // processor count if lower: a 2-thread machine starts at 2 and a 16-thread machine at
            // 4.
            CpuStressCoreSlider.Maximum = Environment.ProcessorCount;
            CpuStressCoreSlider.Value = Math.Min(4, Environment.ProcessorCount);

            stressTimer.Interval = TimeSpan.FromSeconds(1);

            // Shows the stress stopwatch's elapsed time as hours, minutes and seconds each second.
            // The timer is not started here.
            stressTimer.Tick += (s, e) =>
            {
                StressTimerText.Text = stressStopwatch.Elapsed.ToString(@"hh\:mm\:ss");
            };

            InitializeGraphs();

            loggingTimer.Interval = TimeSpan.FromSeconds(1);
            loggingTimer.Tick += LoggingTimer_Tick;

            // Startup, tray sensor and theme state must be loaded before ApplySkin, which uses the
            // skin index that LoadThemeState sets.
            LoadStartupState();
            LoadTrayTemperatureSelection();
            LoadThemeState();
            ApplySkin(currentThemeSkinIndex);
            // This second Loaded handler runs after the sizing one above, because handlers run in
            // the order they were added. The overclock engine is initialised only once the window
            // is loaded.
            Loaded += (s, e) =>
            {
                InitializeOverclockEngine();
                // When start-minimized is checked, the window is hidden, left off the taskbar, and
                // the tray icon is shown so the window can still be reopened.
                if (StartMinimizedMenuItem.IsChecked)
                {
                    Hide();
                    ShowInTaskbar = false;

                    if (trayIcon != null) trayIcon.Visible = true;
                }
            };

            CoreSlider.Maximum = Environment.ProcessorCount;
            CoreSlider.Minimum = 1;

            // Every hardware category is enabled, so Open below enumerates CPU, board, memory,
            // GPU, storage, controller, network and power monitor sensors.
            computer = new Computer
            {
                IsCpuEnabled = true,
                IsMotherboardEnabled = true,
                IsMemoryEnabled = true,
                IsGpuEnabled = true,
                IsStorageEnabled = true,
                IsControllerEnabled = true,
                IsNetworkEnabled = true,
                IsPowerMonitorEnabled = true
            };

            // The icon starts hidden and becomes visible only when the window is hidden: at
            // minimized startup, or wherever else the code hides the window.
            trayIcon = new WinForms.NotifyIcon();
            trayIcon.Text = "HDTeX";
            // Uses the icon embedded in the running executable as the tray icon.
            trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
            trayIcon.Visible = false;

            WinForms.ContextMenuStrip menu = new WinForms.ContextMenuStrip();

            var open = new WinForms.ToolStripMenuItem("Open HDTeX");

            // Restores and focuses the window, puts it back on the taskbar and hides the tray
            // icon. The double-click handler below repeats these steps, so the two must be changed
            // together.
            open.Click += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
                Activate();
                trayIcon.Visible = false;
            };

            var exit = new WinForms.ToolStripMenuItem("Exit");

            exit.Click += (s, e) =>
            {
                // The icon is disposed before shutdown, because a NotifyIcon that is not disposed
                // can stay drawn in the notification area after the process ends.
                DisposeTrayIcon();
                Application.Current.Shutdown();
            };

            menu.Items.Add(open);
            menu.Items.Add(exit);

            trayIcon.ContextMenuStrip = menu;

            trayIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
                Activate();
                trayIcon.Visible = false;
            };

            // Opening the Computer enumerates the hardware. The GPU database, sensor sections,
            // system information and CPU cores are all set up after this call.
            computer.Open();
            LoadGpuDatabase();

            CoreUsagePanel.Width = 0;

            InitSensorSections();
            InitNetworkMonitoring();
            LoadSystemInformation();

            // Raises the whole process to AboveNormal priority, so the monitoring timers keep
            // running on time under heavy load such as a stress test.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
            CoreSlider.Maximum = Environment.ProcessorCount;

            // CPU info is loaded before the cores are set up, and monitoring starts before board
            // fan control is initialised.
            LoadCpuInfo();
            InitCpuCores();
            StartMonitoring();
            InitializeBoardFanControl();
        }

        /// <summary>
        /// Each of the three skin checks returns one fixed brush regardless of temperature.
        /// Otherwise the temperature selects a tier, and a new SolidColorBrush is created on each
        /// call.
        /// </summary>
        private Brush GetTemperatureBrush(double temp)
        {
            if (IsBlackNoirSkin)
            {
                return HdtValueBrush;
            }

            if (IsRainbowABCDSkin)
            {
                return RainbowValueBrush;
            }

            if (IsYellowChameleonSkin)
            {
                return YellowChameleonValueBrush;
            }

            // Effective tiers are below 40, below 60, below 70 and below 80, with red from 80 up.
            // For example, 65 °C returns the 247,244,52 brush and 80 °C returns red. A NaN fails
            // every comparison and also lands on red.
            if (temp < 20)
            {
                return new SolidColorBrush(Color.FromRgb(0, 184, 0));
            }

            if (temp < 40)
            {
                return new SolidColorBrush(Color.FromRgb(0, 184, 0));
            }

            if (temp < 50)
            {
                return new SolidColorBrush(Color.FromRgb(201, 247, 52));
            }

            if (temp < 60)
            {
                return new SolidColorBrush(Color.FromRgb(201, 247, 52));
            }

            if (temp < 70)
            {
                return new SolidColorBrush(Color.FromRgb(247, 244, 52));
            }

            if (temp < 80)
            {
                return new SolidColorBrush(Color.FromRgb(247, 172, 52));
            }

            return new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// CPU package wattage tiers, with the same skin overrides as the temperature brush.
        /// </summary>
        private Brush GetPowerBrush(double watts)
        {
            if (IsBlackNoirSkin)
            {
                return HdtValueBrush;
            }

            if (IsRainbowABCDSkin)
            {
                return RainbowValueBrush;
            }

            if (IsYellowChameleonSkin)
            {
                return YellowChameleonValueBrush;
            }

            // Tier bounds are 50, 100, 150, 200 and 300 W. For example, 120 W fails the first two
            // checks and returns the third tier's brush, and anything at 300 W or above is red.
            if (watts < 50)
            {
                return new SolidColorBrush(Color.FromRgb(0, 184, 0));
            }

            if (watts < 100)
            {
                return new SolidColorBrush(Color.FromRgb(201, 247, 52));
            }

            if (watts < 150)
            {
                return new SolidColorBrush(Color.FromRgb(247, 244, 52));
            }

            if (watts < 200)
            {
                return new SolidColorBrush(Color.FromRgb(247, 172, 52));
            }

            if (watts < 300)
            {
                return new SolidColorBrush(Color.FromRgb(247, 107, 52));
            }

            return new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// Colours a +12 V rail reading by how far it lies from nominal. The bands are not
        /// symmetric around 12 V.
        /// </summary>
        private Brush GetPlus12VoltageBrush(double v)
        {
            if (IsBlackNoirSkin)
            {
                return HdtValueBrush;
            }

            if (IsRainbowABCDSkin)
            {
                return RainbowValueBrush;
            }

            if (IsYellowChameleonSkin)
            {
                return YellowChameleonValueBrush;
            }

            // Zero or negative means no reading, so it is shown in the muted text brush instead of
            // as a fault colour.
            if (v <= 0)
            {
                return HdtMutedTextBrush;
            }

            if (v >= 11.9 && v <= 12.2)
            {
                return new SolidColorBrush(Color.FromRgb(0, 184, 0));
            }

            // Each later band widens on both sides. For example, 12.30 V is above 12.2 and at most
            // 12.35, so it takes this second tier, and 11.45 V falls in the fourth tier.
            if ((v >= 11.7 && v < 11.9) || (v > 12.2 && v <= 12.35))
            {
                return new SolidColorBrush(Color.FromRgb(201, 247, 52));
            }

            if ((v >= 11.5 && v < 11.7) || (v > 12.35 && v <= 12.5))
            {
                return new SolidColorBrush(Color.FromRgb(247, 244, 52));
            }

            if ((v >= 11.4 && v < 11.5) || (v > 12.5 && v <= 12.6))
            {
                return new SolidColorBrush(Color.FromRgb(247, 172, 52));
            }

            // Anything below 11.4 V or above 12.6 V ends here. So does NaN, because every
            // comparison above is false.
            return new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// Same structure as the +12 V brush, with bands around 5 V. For example, 5.15 V takes the
        /// second tier and 4.77 V the fourth.
        /// </summary>
        private Brush GetPlus5VoltageBrush(double v)
        {
            if (IsBlackNoirSkin)
            {
                return HdtValueBrush;
            }

            if (IsRainbowABCDSkin)
            {
                return RainbowValueBrush;
            }

            if (IsYellowChameleonSkin)
            {
                return YellowChameleonValueBrush;
            }

            if (v <= 0)
            {
                return HdtMutedTextBrush;
            }

            if (v >= 4.95 && v <= 5.10)
            {
                return new SolidColorBrush(Color.FromRgb(0, 184, 0));
            }

            if ((v >= 4.85 && v < 4.95) || (v > 5.10 && v <= 5.18))
            {
                return new SolidColorBrush(Color.FromRgb(201, 247, 52));
            }

            if ((v >= 4.80 && v < 4.85) || (v > 5.18 && v <= 5.22))
            {
                return new SolidColorBrush(Color.FromRgb(247, 244, 52));
            }

            if ((v >= 4.75 && v < 4.80) || (v > 5.22 && v <= 5.25))
            {
                return new SolidColorBrush(Color.FromRgb(247, 172, 52));
            }

            return new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// GPU board power tiers sit higher than the CPU ones: 100, 180, 250, 320, 400 and 500 W.
        /// </summary>
        private Brush GetGpuPowerBrush(double watts)
        {
            if (IsBlackNoirSkin)
            {
                return HdtValueBrush;
            }

            if (IsRainbowABCDSkin)
            {
                return RainbowValueBrush;
            }

            if (IsYellowChameleonSkin)
            {
                return YellowChameleonValueBrush;
            }

            if (watts < 100)
            {
                return new SolidColorBrush(Color.FromRgb(0, 184, 0));
            }

            if (watts < 180)
            {
                return new SolidColorBrush(Color.FromRgb(201, 247, 52));
            }

            if (watts < 250)
            {
                return new SolidColorBrush(Color.FromRgb(247, 244, 52));
            }

            if (watts < 320)
            {
                return new SolidColorBrush(Color.FromRgb(247, 172, 52));
            }

            if (watts < 400)
            {
                return new SolidColorBrush(Color.FromRgb(247, 107, 52));
            }

            if (watts < 500)
            {
                return new SolidColorBrush(Color.FromRgb(255, 0, 0));
            }

            // At 500 W and above, a darker red than the 400–500 W tier is returned.
            return new SolidColorBrush(Color.FromRgb(173, 0, 0));
        }

        /// <summary>
        /// The graph timer is started immediately, so GraphTimer_Tick runs every second from
        /// construction on, using whatever values the reading fields hold at that moment.
        /// </summary>
        private void InitializeGraphs()
        {
            graphTimer.Interval = TimeSpan.FromSeconds(1);
            graphTimer.Tick += GraphTimer_Tick;
            graphTimer.Start();
        }

        /// <summary>
        /// Each tick reads the latest CPU and GPU readings and smooths them with exponential moving
        /// averages. It appends the results to 60-sample histories and redraws the four line
        /// graphs. It then redraws the six radial gauges; each gauge falls back to another metric
        /// when its preferred sensor is missing or reads zero.
        /// </summary>
        private void GraphTimer_Tick(object sender, EventArgs e)
        {
            // ---------------- CPU ----------------

            double cpuUsageRaw = cpuSensorLoad;

            double cpuTempRaw = GetBestCpuTemperatureForGraph();

            // Each tick blends 45 % of the previous value with 55 % of the new one, in float
            // arithmetic. For example, a previous 20 % and a new 80 % give 9 + 44 = 53 %.
            smoothedCpuUsage =
                smoothedCpuUsage * 0.45f +
                (float)cpuUsageRaw * 0.55f;

            // Полностью игнорируем частые пустые провалы датчика
            if (cpuTempRaw > 0)
            {
                // The first positive reading seeds the average directly, so the graph does not
                // ramp up from 0. Zero or negative readings are skipped above, and the last
                // smoothed value is kept.
                if (smoothedCpuTemp <= 0)
                {
                    smoothedCpuTemp = cpuTempRaw;
                }
                else
                {
                    // Temperature is smoothed more heavily than load. For example, a previous 50
                    // °C and a new 60 °C give 30 + 24 = 54 °C.
                    smoothedCpuTemp =
                        smoothedCpuTemp * 0.60 +
                        cpuTempRaw * 0.40;
                }
            }

            // The temperature history repeats the held value on ticks where the sensor dropped
            // out, so the graph stays continuous.
            cpuUsageHistory.Add(smoothedCpuUsage);
            cpuTempHistory.Add(smoothedCpuTemp);

            if (cpuUsageHistory.Count > 60)
            {
                cpuUsageHistory.RemoveAt(0);
            }

            if (cpuTempHistory.Count > 60)
            {
                cpuTempHistory.RemoveAt(0);
            }

            // Under the DreamingOfZion skin, all four line graphs use this one fixed brush instead
            // of the value-based load and temperature brushes.
            Brush techBrushForGraph =
                HdtSolid("#39FF14");

            DrawGraph(
                CpuUsageCanvas,
                cpuUsageHistory,
                IsDreamingOfZionSkin ? techBrushForGraph : GetCoreUsageBrush(smoothedCpuUsage)
            );

            DrawGraph(
                CpuTempCanvas,
                cpuTempHistory,
                IsDreamingOfZionSkin ? techBrushForGraph : GetTemperatureBrush(smoothedCpuTemp)
            );

            // ---------------- GPU ----------------

            double gpuUsageRaw = gpuLoadValue;
            double gpuTempRaw = gpuCoreTempValue;

            // The field starts at -1 when there is no reading, so negatives are raised to 0 before
            // smoothing. Without this, a -1 would pull the average below zero.
            if (gpuUsageRaw < 0)
            {
                gpuUsageRaw = 0;
            }

            // Same 45/55 blend as the CPU load, but in double arithmetic.
            smoothedGpuUsage =
                smoothedGpuUsage * 0.45 +
                gpuUsageRaw * 0.55;

            // Полностью игнорируем частые пустые провалы GPU датчика
            if (gpuTempRaw > 0)
            {
                if (smoothedGpuTemp <= 0)
                {
                    smoothedGpuTemp = gpuTempRaw;
                }
                else
                {
                    smoothedGpuTemp =
                        smoothedGpuTemp * 0.60 +
                        gpuTempRaw * 0.40;
                }
            }

            gpuUsageHistory.Add(smoothedGpuUsage);
            gpuTempHistory.Add(smoothedGpuTemp);

            if (gpuUsageHistory.Count > 60)
            {
                gpuUsageHistory.RemoveAt(0);
            }

            if (gpuTempHistory.Count > 60)
            {
                gpuTempHistory.RemoveAt(0);
            }

            DrawGraph(
                GpuUsageCanvas,
                gpuUsageHistory,
                IsDreamingOfZionSkin ? techBrushForGraph : GetCoreUsageBrush(smoothedGpuUsage)
            );

            DrawGraph(
                GpuTempCanvas,
                gpuTempHistory,
                IsDreamingOfZionSkin ? techBrushForGraph : GetTemperatureBrush(smoothedGpuTemp)
            );

            // Fan percentages are clamped to 0–100 before storage, so a parsed value outside that
            // range never enters the history.
            double cpuFan =
                Math.Clamp(
                    ParseValue(cpuFanPercent),
                    0,
                    100
                );

            double gpuFan =
                Math.Clamp(
                    ParseValue(gpuFanPercent),
                    0,
                    100
                );

            cpuFanHistory.Add(cpuFan);
            gpuFanHistory.Add(gpuFan);

            if (cpuFanHistory.Count > 60)
            {
                cpuFanHistory.RemoveAt(0);
            }

            if (gpuFanHistory.Count > 60)
            {
                gpuFanHistory.RemoveAt(0);
            }

            // -------- CPU FAN / CPU TEMP --------
            double cpuPercentValue = Math.Clamp(ParseValue(cpuFanPercent), 0, 100);
            double pumpPercentValue = Math.Clamp(ParseValue(pumpPercent), 0, 100);
            double gpuFanValue = Math.Clamp(ParseValue(gpuFanPercent), 0, 100);

            // A fan reading of 0 % sends this gauge to the CPU temperature instead. The
            // temperature is clamped to 0–100 for the arc, and the text shows N/A when no positive
            // reading exists.
            if (cpuPercentValue > 0)
            {
                string cpuFanMode = GetBoardFanDashboardMode("CPU FAN");
                DrawRadialGauge(
                    CpuFanGaugeCanvas,
                    cpuPercentValue,
                    $"{cpuPercentValue:0}%",
                    "CPU FAN",
                    _fanGraphBrush,
                    cpuFanMode,
                    GetFanDashboardModeBrush(cpuFanMode)
                );
            }
            else
            {
                double cpuTemp = GetBestCpuTemperatureForGraph();

                DrawRadialGauge(
                    CpuFanGaugeCanvas,
                    Math.Clamp(cpuTemp, 0, 100),
                    cpuTemp > 0 ? $"{cpuTemp:0}°C" : "N/A",
                    "CPU TEMP",
                    GetTemperatureBrush(cpuTemp),
                    null,
                    null
                );
            }

            // -------- PUMP / CPU CLOCK --------
            if (pumpSensorDetected)
            {
                string pumpMode = GetBoardFanDashboardMode("PUMP");
                DrawRadialGauge(
                    CpuSecondaryGaugeCanvas,
                    pumpPercentValue,
                    $"{pumpPercentValue:0}%",
                    "PUMP",
                    _fanGraphBrush,
                    pumpMode,
                    GetFanDashboardModeBrush(pumpMode)
                );
            }
            else if (currentCpuClock > 0)
            {
                // Clock is shown as a share of a fixed 6000 MHz scale. For example, 4500 MHz fills
                // 75 % of the arc; anything at or above 6000 MHz fills it completely.
                const double CpuClockMaxMhz = 6000.0;

                double cpuClockPercent =
                    Math.Clamp(
                        (currentCpuClock / CpuClockMaxMhz) * 100.0,
                        0,
                        100
                    );

                DrawRadialGauge(
                    CpuSecondaryGaugeCanvas,
                    cpuClockPercent,
                    $"{currentCpuClock:0} MHz",
                    "CPU CLOCK",
                    _fanGraphBrush
                );
            }
            else
            {
                // Reached only when there is no pump sensor and no positive CPU clock. The GPU
                // core clock is then scaled against 4000 MHz, so 2000 MHz fills half the arc.
                const double GpuCoreMaxMhz = 4000.0;

                double gpuCorePercent =
                    Math.Clamp(
                        (ParseValue(gpuCoreClock) / GpuCoreMaxMhz) * 100.0,
                        0,
                        100
                    );

                DrawRadialGauge(
                    CpuSecondaryGaugeCanvas,
                    gpuCorePercent,
                    ParseValue(gpuCoreClock) > 0 ? $"{ParseValue(gpuCoreClock):0} MHz" : "N/A",
                    "GPU CORE",
                    _fanGraphBrush
                );
            }

            // -------- CASE FAN / vCORE --------
            double caseFanValue = Math.Clamp(ParseValue(caseFanPercent), 0, 100);

            if (caseFanSensorDetected)
            {
                string caseFanMode = GetBoardFanDashboardMode("CASE FAN");
                DrawRadialGauge(
                    CpuThirdGaugeCanvas,
                    caseFanValue,
                    $"{caseFanValue:0}%",
                    "CASE FAN",
                    _fanGraphBrush,
                    caseFanMode,
                    GetFanDashboardModeBrush(caseFanMode)
                );
            }
            else
            {
                double cpuCore = currentCpuVoltageValue;

                if (cpuCore > 0)
                {
                    // Core voltage is scaled against 1.6 V. For example, 1.25 V gives about 78.1 %
                    // of the arc, with the text showing three decimals.
                    double cpuCoreBarPercent =
                        Math.Clamp((cpuCore / 1.6) * 100.0, 0, 100);

                    DrawRadialGauge(
                        CpuThirdGaugeCanvas,
                        cpuCoreBarPercent,
                        $"{cpuCore:0.000} V",
                        "CPU vCORE",
                        _fanGraphBrush
                    );
                }
                else
                {
                    // Last fallback for the third gauge: the GPU memory clock scaled against 20000
                    // MHz, so 10000 MHz fills half the arc.
                    const double GpuMemMaxMhz = 20000.0;

                    double gpuMemPercent =
                        Math.Clamp(
                            (ParseValue(gpuMemClock) / GpuMemMaxMhz) * 100.0,
                            0,
                            100
                        );

                    DrawRadialGauge(
                        CpuThirdGaugeCanvas,
                        gpuMemPercent,
                        ParseValue(gpuMemClock) > 0 ? $"{ParseValue(gpuMemClock):0} MHz" : "N/A",
                        "GPU MEM",
                        _fanGraphBrush
                    );
                }
            }

            // -------- GPU FAN --------
            string manualAutoText =
                FanAutoCheckBox.IsChecked == true
                    ? "AUTO"
                    : "MANUAL";

            // In auto mode the label brush follows the skin: muted under BlackNoir, the skin's
            // value brush under the Rainbow and YellowChameleon skins, and a fixed green
            // otherwise. In manual mode it uses the fan graph brush.
            Brush manualAutoBrush =

                FanAutoCheckBox.IsChecked == true

                    ? IsBlackNoirSkin
                        ? HdtMutedTextBrush
                        : IsRainbowABCDSkin
                            ? RainbowValueBrush
                            : IsYellowChameleonSkin
                                ? YellowChameleonValueBrush
                                : new SolidColorBrush(
                                    Color.FromRgb(110, 190, 110)
                                )

                    : _fanGraphBrush;

            DrawRadialGauge(
                GpuFanGaugeCanvas,
                gpuFanValue,
                $"{gpuFanValue:0}%",
                "GPU FAN",
                _fanGraphBrush,
                manualAutoText,
                manualAutoBrush
            );

            // -------- GPU VOLTAGE --------
            double gpuVoltageVolts =
                ParseValue(gpuVoltage);

            // The parsed reading is treated as volts and converted to millivolts. For example,
            // 0.95 V becomes 950 mV, which is about 55.9 % of the 1700 mV scale.
            double gpuVoltageMv =
                gpuVoltageVolts * 1000.0;

            const double GpuVoltageMaxMv = 1700.0;

            double gpuVoltagePercent =
                Math.Clamp(
                    (gpuVoltageMv / GpuVoltageMaxMv) * 100.0,
                    0,
                    100
                );

            DrawRadialGauge(
                GpuThirdGaugeCanvas,
                gpuVoltagePercent,
                gpuVoltageMv > 0 ? $"{gpuVoltageMv:0} mV" : "N/A",
                "GPU vCORE",
                _fanGraphBrush
            );

            string usedMemory = GetUsedGpuMemory();

            // The info row is rewritten only when both the used and total strings are present and
            // the total is not "Unknown". Otherwise the row keeps its last text.
            if (!string.IsNullOrWhiteSpace(usedMemory)
                && !string.IsNullOrWhiteSpace(gpuTotalVram)
                && gpuTotalVram != "Unknown")
            {
                UpdateInfoValue(
                    "Memory capacity",
                    gpuTotalVram + " (" + usedMemory + " used)",
                    HdtValueBrush
                );
            }

            double usedVramGb =
                ParseMemoryGb(usedMemory);

            double totalVramGb =
                ParseMemoryGb(gpuTotalVram);

            // If the total cannot be parsed to a positive size, the arc is empty and the text
            // shows N/A. For example, 6.2 GB used of 12 GB gives about 51.7 %.
            double vramPercent =
                totalVramGb > 0
                ? Math.Clamp(
                    (usedVramGb / totalVramGb) * 100.0,
                    0,
                    100
                )
                : 0;

            // The center text shows the percentage, and the caption becomes the used and total
            // sizes in GB, such as "6.2/12 GB". When the total is unknown, the caption falls back
            // to "VRAM".
            DrawRadialGauge(
                GpuSecondaryGaugeCanvas,
                vramPercent,
                totalVramGb > 0 ? $"{vramPercent:0}%" : "N/A",
                totalVramGb > 0 ? $"{usedVramGb:0.#}/{totalVramGb:0.#} GB" : "VRAM",
                _fanGraphBrush
            );
        }
    }
}
