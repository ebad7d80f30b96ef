/*
 * Runs a full-screen Direct3D GPU benchmark inside this window, shows a live telemetry overlay
 * while it runs, and ends with a score dialog, or with a cancel dialog if Escape is pressed.
 * Loading the window starts StartBenchmark, which builds the runner on a worker thread, shows the
 * overlay, starts a 250 ms timer and then polls the runner until it stops. Each timer tick merges
 * sensor readings from two caller-supplied delegates with readings taken locally through
 * LibreHardwareMonitor, and updates the peak GPU values. FinishBenchmark turns the runner's frame
 * count and memory score into the public score properties, while Escape tears the runner and
 * overlay down through the same helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CpuTool.Tools.GpuStress;
using LibreHardwareMonitor.Hardware;

namespace CpuTool
{
    public partial class GpuBenchmarkWindow : Window
    {
        /// <summary>
        /// True from the start of StartBenchmark until FinishBenchmark or an Escape cancel clears
        /// it; Window_KeyDown uses it to choose between showing the cancel dialog and simply
        /// closing.
        /// </summary>
        private bool benchmarkRunning;

        /// <summary>
        /// Refreshes the overlay text every 250 ms on the UI thread; it is started only after the
        /// runner and overlay exist, and CloseOverlay stops it.
        /// </summary>
        private DispatcherTimer overlayTimer;

        /// <summary>
        /// Opened once in the constructor with CPU and GPU monitoring enabled; UpdateSensors polls
        /// its hardware on every overlay tick.
        /// </summary>
        private Computer computer;

        /// <summary>
        /// Created only after the runner has started without error, and set back to null by
        /// CloseOverlay; the timer tick returns early while it is null.
        /// </summary>
        private GpuBenchmarkOverlay overlay;

        /// <summary>
        /// Holds the runner only after its Start call has returned and no cancel has happened;
        /// DisposeRunner clears it before stopping it, so later checks see null.
        /// </summary>
        private GpuBenchmarkDirect3DRunner runner;

        /// <summary>
        /// Reassigned on every tick: first to the dictionary from getGpuSensors, then refilled by
        /// UpdateSensors with local keys such as "Temp" and "HotSpot", and finally to the merged
        /// dictionary keyed "GPU Core Temp" and so on, which the overlay text reads.
        /// </summary>
        private Dictionary<string, double> gpuSensors = new();

        /// <summary>
        /// Like gpuSensors, it briefly holds local CPU readings during UpdateSensors, but at the
        /// end of each tick it holds the copy of the externally supplied CPU readings.
        /// </summary>
        private Dictionary<string, double> cpuSensors = new();

        /// <summary>
        /// Set only by the Escape handler; StartBenchmark checks it after each await so that a
        /// cancel that arrives mid-start or mid-run skips the rest of the work.
        /// </summary>
        private bool benchmarkCancelled = false;

        /// <summary>
        /// The raw resolution text is parsed into pixel sizes, used to weight the memory score, and
        /// shown unchanged in the overlay and the result dialog.
        /// </summary>
        private readonly string benchmarkResolution;

        /// <summary>
        /// Shown as given; only the exact string "Extreme" selects the heavier stress level.
        /// </summary>
        private readonly string benchmarkMode;

        /// <summary>
        /// Called on every overlay tick; the keys of its result are expected to match the display
        /// keys such as "GPU Core Temp" and "GPU Fan", while missing or non-positive entries are
        /// filled from local readings.
        /// </summary>
        private readonly Func<Dictionary<string, double>> getGpuSensors;

        private readonly Func<Dictionary<string, double>> getCpuSensors;

        /// <summary>
        /// Passed unchanged to the runner; when the caller gives null, the constructor uses tests 1
        /// to 6.
        /// </summary>
        private readonly IReadOnlyCollection<int> selectedTests;

        /// <summary>
        /// The graphics score plus the memory score weighted by resolution; it is set only in
        /// FinishBenchmark, so it stays 0 after a cancel or a failed start.
        /// </summary>
        public int FinalScore
        {
            get;
            private set;
        }

        /// <summary>
        /// The runner's BenchmarkFrames at the end of the run, truncated to int.
        /// </summary>
        public int GraphicsScore
        {
            get;
            private set;
        }

        /// <summary>
        /// The runner's unweighted memory score; only FinalScore applies the resolution weight.
        /// </summary>
        public int MemoryScore
        {
            get;
            private set;
        }

        /// <summary>
        /// Peaks seen across overlay ticks, starting at 0 and only ever raised; a sensor that never
        /// reports a positive value leaves its peak at 0.
        /// </summary>
        public double MaxGpuTempC { get; private set; }
        public double MaxGpuMemoryTempC { get; private set; }
        public double MaxGpuHotSpotC { get; private set; }
        public double MaxGpuCoreClockMHz { get; private set; }
        public double MaxGpuMemoryClockMHz { get; private set; }

        /// <summary>
        /// The window sets up state and the monitoring session here; no benchmark work starts until
        /// the Loaded event fires.
        /// </summary>
        public GpuBenchmarkWindow(
            string resolution,
            string mode,
            Func<Dictionary<string, double>> getGpuSensors,
            Func<Dictionary<string, double>> getCpuSensors,
            IReadOnlyCollection<int> selectedTests = null)
        {
            this.InitializeComponent();

            this.getGpuSensors = getGpuSensors;
            this.getCpuSensors = getCpuSensors;
            // When the caller passes no test list, all six tests run.
            this.selectedTests = selectedTests ?? new[] { 1, 2, 3, 4, 5, 6 };

            benchmarkResolution = resolution;
            benchmarkMode = mode;

            ResolutionText.Text = resolution;
            ModeText.Text = mode;

            // The benchmark starts on Loaded rather than in the constructor, because the runner
            // needs the window's native handle, which WindowInteropHelper can only return once the
            // window exists.
            base.Loaded += GpuBenchmarkWindow_Loaded;

            // The timer is created here but left stopped; StartBenchmark starts it only once the
            // overlay is visible.
            overlayTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };

            overlayTimer.Tick += OverlayTimer_Tick;

            computer = new Computer
            {
                IsCpuEnabled = true,

                IsGpuEnabled = true
            };

            // Open has to run before UpdateSensors enumerates computer.Hardware; otherwise the
            // list has no devices to poll.
            computer.Open();
        }

        /// <summary>
        /// StartBenchmark is async void, so this handler returns at its first await and the window
        /// stays responsive while the runner starts.
        /// </summary>
        private void GpuBenchmarkWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            StartBenchmark();
        }

        /// <summary>
        /// Rebuilds the overlay text from the sensor readings and the runner's live statistics, and
        /// records the GPU peaks along the way.
        /// </summary>
        private void OverlayTimer_Tick(
            object sender,
            EventArgs e)
        {
            // Ticks that arrive after a cancel or a finish, once runner or overlay has been set to
            // null, do nothing.
            if (
                runner == null ||
                overlay == null)
            {
                return;
            }

            // The external readings come first, because UpdateSensors clears and refills these
            // same fields with local readings.
            gpuSensors = getGpuSensors();
            cpuSensors = getCpuSensors();

            // Copies taken here survive the Clear calls in UpdateSensors; they become the base of
            // the values that are finally displayed.
            var externalGpuSensors = new Dictionary<string, double>(gpuSensors);
            var externalCpuSensors = new Dictionary<string, double>(cpuSensors);

            // After this call, gpuSensors holds the local GPU keys ("Temp", "MemoryTemp",
            // "HotSpot", "Load", "Power", "Clock", "MemoryClock"), which MergePositiveFallback
            // reads next.
            UpdateSensors();

            // The CPU lines shown come only from the external copy; the local CPU values written
            // by UpdateSensors are replaced here.
            cpuSensors = externalCpuSensors;

            // These calls have to run before gpuSensors is reassigned below, since
            // MergePositiveFallback reads the local readings from that field. For example, an
            // external "GPU Hot Spot" of 0 with a local HotSpot of 82.5 displays 82.5.
            MergePositiveFallback(externalGpuSensors, "GPU Core Temp", "Temp");
            MergePositiveFallback(externalGpuSensors, "GPU Memory Temp", "MemoryTemp");
            MergePositiveFallback(externalGpuSensors, "GPU Hot Spot", "HotSpot");
            MergePositiveFallback(externalGpuSensors, "GPU Load", "Load");
            MergePositiveFallback(externalGpuSensors, "GPU Power", "Power");
            MergePositiveFallback(externalGpuSensors, "GPU Core Clock", "Clock");
            MergePositiveFallback(externalGpuSensors, "GPU Memory Clock", "MemoryClock");

            // From here on, gpuSensors holds the merged readings under the display keys.
            gpuSensors = externalGpuSensors;

            // GetValue returns 0 for a missing key, and the peak starts at 0, so a missing
            // temperature never raises MaxGpuTempC.
            var gpuTemp = GetValue(gpuSensors, "GPU Core Temp");
            if (gpuTemp > MaxGpuTempC)
            {
                MaxGpuTempC = gpuTemp;
            }

            // Each line is added only when its value is positive, so a sensor that reports nothing
            // leaves no "0.0" line behind.
            var gpuInfo = "GPU\n";

            if (gpuTemp > 0)
            {
                gpuInfo += $"Temp: {gpuTemp:0.0} °C\n";
            }

            var gpuHotSpot = GetValue(gpuSensors, "GPU Hot Spot");

            if (gpuHotSpot > 0)
            {
                if (gpuHotSpot > MaxGpuHotSpotC)
                {
                    MaxGpuHotSpotC = gpuHotSpot;
                }

                gpuInfo += $"Hot Spot: {gpuHotSpot:0.0} °C\n";
            }

            var gpuMemoryTemp = GetValue(gpuSensors, "GPU Memory Temp");

            if (gpuMemoryTemp > 0)
            {
                if (gpuMemoryTemp > MaxGpuMemoryTempC)
                {
                    MaxGpuMemoryTempC = gpuMemoryTemp;
                }

                gpuInfo += $"Memory Temp: {gpuMemoryTemp:0.0} °C\n";
            }

            var gpuLoad = GetValue(gpuSensors, "GPU Load");

            if (gpuLoad > 0)
            {
                gpuInfo += $"Load: {gpuLoad:0.0} %\n";
            }

            var gpuPower = GetValue(gpuSensors, "GPU Power");

            if (gpuPower > 0)
            {
                gpuInfo += $"Power: {gpuPower:0.0} W\n";
            }

            var gpuClock = GetValue(gpuSensors, "GPU Core Clock");

            if (gpuClock > 0)
            {
                if (gpuClock > MaxGpuCoreClockMHz)
                {
                    MaxGpuCoreClockMHz = gpuClock;
                }

                gpuInfo += $"Core Clock: {gpuClock:0.0} MHz\n";
            }

            var gpuMemoryClock = GetValue(gpuSensors, "GPU Memory Clock");

            if (gpuMemoryClock > 0)
            {
                if (gpuMemoryClock > MaxGpuMemoryClockMHz)
                {
                    MaxGpuMemoryClockMHz = gpuMemoryClock;
                }

                gpuInfo += $"Memory Clock: {gpuMemoryClock:0.0} MHz\n";
            }

            // Unlike the other GPU lines, the fan line is shown whenever the key is present, even
            // with a value of 0 RPM; it comes only from the external readings, since UpdateSensors
            // never records a local fan value.
            if (gpuSensors.TryGetValue("GPU Fan", out var gpuFan))
            {
                gpuInfo += $"Fan: {gpuFan:0} RPM\n";
            }

            // TrimEnd drops the trailing newline of the last line, so the blank lines added when
            // the texts are joined below stay consistent.
            gpuInfo = gpuInfo.TrimEnd();

            // CPU lines read "CPU Temp", "CPU Load" and so on from the external readings; any key
            // they lack is simply omitted.
            var cpuInfo = "CPU\n";

            var cpuTemp = GetValue(cpuSensors, "CPU Temp");

            if (cpuTemp > 0)
            {
                cpuInfo += $"Temp: {cpuTemp:0.0} °C\n";
            }

            var cpuLoad = GetValue(cpuSensors, "CPU Load");

            if (cpuLoad > 0)
            {
                cpuInfo += $"Load: {cpuLoad:0.0} %\n";
            }

            var cpuPower = GetValue(cpuSensors, "CPU Power");

            if (cpuPower > 0)
            {
                cpuInfo += $"Power: {cpuPower:0.0} W\n";
            }

            var cpuClock = GetValue(cpuSensors, "CPU Clock");

            if (cpuClock > 0)
            {
                cpuInfo += $"Clock: {cpuClock:0.0} MHz\n";
            }

            var cpuFan = GetValue(cpuSensors, "CPU Fan");

            if (cpuFan > 0)
            {
                cpuInfo += $"Fan: {cpuFan:0} RPM\n";
            }

            cpuInfo = cpuInfo.TrimEnd();

            // While the runner is preparing it shows its own text; after that it shows a position
            // such as "TEST 2 OF 5: " followed by the scene name.
            overlay.SceneText.Text =
                runner.IsPreparing
                    ? runner.PreparingText
                    : $"TEST {runner.CurrentTestPosition} OF {runner.SelectedTestCount}: {runner.CurrentSceneName}";

            // Test 6 shows only the current FPS and the memory score; the other tests show
            // current, average and maximum FPS and the frame count. Each variant ends with a blank
            // line before the GPU block.
            var benchmarkInfo =
                runner.CurrentScene == 6 && !runner.IsPreparing
                    ? $"FPS: {runner.CurrentFps:0.0}\n" +
                      $"Memory Score: {runner.MemoryScore:N0}\n\n"
                    : $"FPS: {runner.CurrentFps:0.0}\n" +
                      $"AVG FPS: {runner.AverageFps:0.0}\n" +
                      $"MAX FPS: {runner.MaxFps:0.0}\n" +
                      $"Frames: {runner.BenchmarkFrames:N0}\n\n";

            // The overlay text is rebuilt from scratch on every tick, so values from the previous
            // tick never linger.
            overlay.InfoText.Text =
                $"GPU BENCHMARK\n\n" +
                $"Resolution: {benchmarkResolution}\n" +
                $"Mode: {benchmarkMode}\n\n" +
                benchmarkInfo +
                $"{gpuInfo}\n\n" +
                $"{cpuInfo}";
        }

        /// <summary>
        /// A missing key reads as 0, which the display code treats as "don't show".
        /// </summary>
        private double GetValue(
            Dictionary<string, double> dict,
            string key)
        {
            return dict.TryGetValue(key, out var value)
                ? value
                : 0;
        }

        /// <summary>
        /// Fills target[targetKey] from the local reading gpuSensors[localKey], but only when the
        /// target lacks a positive value and the local value is positive. A positive external value
        /// always wins, and a missing local value leaves the target unchanged.
        /// </summary>
        private void MergePositiveFallback(
            Dictionary<string, double> target,
            string targetKey,
            string localKey)
        {
            // An external value of 0 or below counts as absent, so a local reading can replace it.
            if (target.TryGetValue(targetKey, out var value) &&
                value > 0)
            {
                return;
            }

            // This reads the field, so it relies on being called after UpdateSensors and before
            // gpuSensors is replaced with the merged dictionary.
            if (gpuSensors.TryGetValue(localKey, out var localValue) &&
                localValue > 0)
            {
                target[targetKey] = localValue;
            }
        }

        /// <summary>
        /// Polls every device of the monitoring session and maps sensors to short keys by sensor
        /// type and by substrings of the lowercased sensor name. GPU values go into gpuSensors and
        /// CPU values into cpuSensors, and only positive readings are recorded.
        /// </summary>
        private void UpdateSensors()
        {
            // Both fields are emptied first, so a key that no sensor sets on this poll is absent
            // rather than left over from the last tick.
            gpuSensors.Clear();
            cpuSensors.Clear();

            // The results are shared across all devices, so with several GPUs each key holds the
            // value from the last GPU that set it, except "Power", which keeps the first one
            // found.
            foreach (IHardware hardware in computer.Hardware)
            {
                // Update has to run before the sensors are read, or their values stay at the
                // previous reading.
                hardware.Update();

                // NVIDIA, AMD and Intel GPUs are all handled by the same name rules.
                if (
                    hardware.HardwareType == HardwareType.GpuNvidia ||
                    hardware.HardwareType == HardwareType.GpuAmd ||
                    hardware.HardwareType == HardwareType.GpuIntel)
                {
                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        // Missing readings and readings of 0 or below are skipped, so no zero is
                        // ever written into gpuSensors.
                        if (!sensor.Value.HasValue)
                        {
                            continue;
                        }

                        var value = sensor.Value.Value;

                        if (value <= 0)
                        {
                            continue;
                        }

                        // Name checks are case-insensitive because they run on this lowercased
                        // copy.
                        var name = sensor.Name.ToLowerInvariant();

                        // Memory temperatures are matched first and end with continue, so a name
                        // such as "gpu memory" cannot also be taken as the core temperature by the
                        // "core" check below.
                        if (
                            sensor.SensorType == SensorType.Temperature &&
                            (
                                name.Contains("memory junction") ||
                                name.Contains("memory temperature") ||
                                name.Contains("gpu memory") ||
                                name.Contains("vram")
                            ))
                        {
                            gpuSensors["MemoryTemp"] = value;

                            continue;
                        }

                        // Hot spot also ends with continue, so it never falls through to the
                        // core-temperature match.
                        if (
                            sensor.SensorType == SensorType.Temperature &&
                            (
                                name.Contains("hot spot") ||
                                name.Contains("hotspot") ||
                                name.Contains("gpu hotspot")
                            ))
                        {
                            gpuSensors["HotSpot"] = value;

                            continue;
                        }

                        // Any temperature whose name contains "core", or is exactly "gpu", becomes
                        // the core temperature; when several match, the last one seen wins.
                        if (
                            sensor.SensorType == SensorType.Temperature &&
                            (
                                name.Contains("core") ||
                                name.Contains("gpu core") ||
                                name == "gpu"
                            ))
                        {
                            gpuSensors["Temp"] = value;
                        }

                        // Load sensors named for the core or for the "d3d 3d" engine feed "Load";
                        // the last match wins.
                        if (
                            sensor.SensorType == SensorType.Load &&
                            (
                                name.Contains("core") ||
                                name.Contains("gpu core") ||
                                name.Contains("d3d 3d")
                            ))
                        {
                            // Only the upper bound matters here, since values of 0 or below were
                            // skipped earlier; 104.2 becomes 100.
                            gpuSensors["Load"] = Math.Max(
                                0,
                                Math.Min(value, 100));
                        }

                        // The first positive Power sensor of any name is kept and later ones are
                        // ignored, whatever they are called.
                        if (
                            sensor.SensorType == SensorType.Power &&
                            !gpuSensors.ContainsKey("Power"))
                        {
                            gpuSensors["Power"] = value;
                        }

                        // Memory clocks are matched before core clocks and end with continue, so a
                        // name containing both "memory" and "core" counts as a memory clock.
                        if (
                            sensor.SensorType == SensorType.Clock &&
                            (
                                name.Contains("memory") ||
                                name.Contains("vram")
                            ))
                        {
                            gpuSensors["MemoryClock"] = value;

                            continue;
                        }

                        // The last clock whose name contains "core" becomes the core clock.
                        if (
                            sensor.SensorType == SensorType.Clock &&
                            (
                                name.Contains("core") ||
                                name.Contains("gpu core")
                            ))
                        {
                            gpuSensors["Clock"] = value;
                        }
                    }
                }

                // Locals collect each CPU's readings and are written out only after every sensor
                // has been seen, so a priority can be chosen among the temperatures.
                if (hardware.HardwareType == HardwareType.Cpu)
                {
                    // All accumulators start at 0, which means "not found"; with several CPUs, the
                    // values written for the last one replace the others.
                    double cpuTemp = 0;
                    double cpuMaxCoreTemp = 0;
                    double cpuTctlTemp = 0;
                    double cpuLoad = 0;
                    double cpuClock = 0;
                    double cpuPower = 0;

                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        if (!sensor.Value.HasValue)
                        {
                            continue;
                        }

                        var value = sensor.Value.Value;

                        if (value <= 0)
                        {
                            continue;
                        }

                        var name = sensor.Name.ToLowerInvariant();

                        // A temperature matches at most one branch: package, then the "cpu core",
                        // "core max" or "core average" names, and then tctl or tdie.
                        if (sensor.SensorType == SensorType.Temperature)
                        {
                            // The last positive package temperature found is kept.
                            if (name.Contains("package"))
                            {
                                cpuTemp = value;
                            }
                            else if (
                                name.Contains("cpu core") ||
                                name == "core max" ||
                                name == "core average")
                            {
                                if (value > cpuMaxCoreTemp)
                                {
                                    cpuMaxCoreTemp = value;
                                }
                            }
                            else if (
                                name.Contains("tctl") ||
                                name.Contains("tdie"))
                            {
                                cpuTctlTemp = value;
                            }
                        }

                        // CPU load is taken from the last positive sensor whose name contains
                        // "total".
                        if (sensor.SensorType == SensorType.Load)
                        {
                            if (
                                name.Contains("total") ||
                                name.Contains("cpu total"))
                            {
                                cpuLoad = value;
                            }
                        }

                        // The highest positive reading among all Clock-type sensors is kept,
                        // whatever their names.
                        if (sensor.SensorType == SensorType.Clock)
                        {
                            if (value > cpuClock)
                            {
                                cpuClock = value;
                            }
                        }

                        // The highest positive power among package or total sensors is kept.
                        if (sensor.SensorType == SensorType.Power)
                        {
                            if (
                                name.Contains("package") ||
                                name.Contains("cpu package") ||
                                name.Contains("total"))
                            {
                                if (value > cpuPower)
                                {
                                    cpuPower = value;
                                }
                            }
                        }
                    }

                    // Priority is package, then tctl/tdie, then the highest core value, each
                    // needing a value above 1. For example, no package sensor, a tctl of 65 and a
                    // core max of 70 give 65.
                    double bestCpuTemp = 0;

                    if (cpuTemp > 1)
                    {
                        bestCpuTemp = cpuTemp;
                    }
                    else if (cpuTctlTemp > 1)
                    {
                        bestCpuTemp = cpuTctlTemp;
                    }
                    else if (cpuMaxCoreTemp > 1)
                    {
                        bestCpuTemp = cpuMaxCoreTemp;
                    }

                    // These keys are written even when 0; OverlayTimer_Tick replaces this
                    // dictionary with the external copy before anything is displayed.
                    cpuSensors["Temp"] = bestCpuTemp;
                    cpuSensors["Load"] = cpuLoad;
                    cpuSensors["Clock"] = cpuClock;
                    cpuSensors["Power"] = cpuPower;
                }
            }
        }

        /// <summary>
        /// Shows the preparing title, creates and starts the runner on a worker thread, then shows
        /// the overlay and polls until the runner stops or Escape cancels. On success it calls
        /// FinishBenchmark; on failure it shows a DirectX 11 warning and closes.
        /// </summary>
        private async void StartBenchmark()
        {
            // The cursor stays hidden for the whole run; every exit path that is shown (failure,
            // finish, Escape) restores it by setting it back to null.
            Mouse.OverrideCursor = Cursors.None;
            benchmarkRunning = true;
            benchmarkCancelled = false;

            BenchmarkProgressBar.Visibility = Visibility.Visible;
            TimerText.Visibility = Visibility.Visible;
            TitleText.Visibility = Visibility.Visible;

            // clear result elements
            ResultLabelText.Text = "";
            ResultScoreText.Text = "";

            BenchmarkProgressBar.Visibility = Visibility.Collapsed;
            TimerText.Visibility = Visibility.Collapsed;

            TitleText.Visibility = Visibility.Visible;
            TitleText.Text = "GPU Benchmark Preparing...";

            // Yielding at Render priority lets the "Preparing" title paint before the long,
            // blocking runner start below.
            await Dispatcher.Yield(DispatcherPriority.Render);

            BenchmarkProgressBar.Visibility = Visibility.Collapsed;
            TimerText.Visibility = Visibility.Collapsed;

            // This handle is valid because this code runs after Loaded; the runner is given it
            // together with the parsed size.
            var hwnd = new WindowInteropHelper(this).Handle;

            (int width, int height) = ParseResolution(
                benchmarkResolution);

            // Any mode string other than exactly "Extreme" maps to High, including null or a
            // differently cased "extreme".
            var level =
                benchmarkMode == "Extreme"
                    ? GpuStressLevel.Extreme
                    : GpuStressLevel.High;

            try
            {
                // Kept in a local instead of the field, so that overlay ticks and DisposeRunner
                // cannot see a runner that is only half started.
                var startingRunner =
                    new GpuBenchmarkDirect3DRunner(
                        hwnd,
                        width,
                        height,
                        level,
                        selectedTests);

                // Start runs on a thread-pool thread so the UI thread keeps dispatching input,
                // including the Escape key, while it works.
                await Task.Run(() =>
                {
                    startingRunner.Start();
                });

                // Escape may have been pressed during the await; the runner is only stored in the
                // field after Start returns, so it is torn down here instead.
                if (benchmarkCancelled)
                {
                    startingRunner.Stop(false);
                    startingRunner.Dispose();
                    return;
                }

                // Only now is the runner published for the timer, the polling loop and
                // DisposeRunner.
                runner = startingRunner;

                // The title is hidden once the run begins; setting the text first has no visible
                // effect while it stays collapsed.
                TitleText.Text = "GPU Benchmark Running...";
                TitleText.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
                // Any exception from constructing or starting the runner ends up here, and the
                // cursor has to come back before a dialog is shown.
                Mouse.OverrideCursor = null;

                // After a cancel, the cancel dialog has already been shown and the window closed,
                // so the error message is skipped.
                if (benchmarkCancelled)
                {
                    return;
                }

                MessageBox.Show(
                    "GPU Benchmark cannot be started.\n\n" +
                    "DirectX 11 compatible graphics card and driver are required.\n\n" +
                    "Possible causes:\n\n" +
                    "• Graphics card does not support DirectX 11\n" +
                    "• Graphics driver is missing or outdated\n" +
                    "• DirectX 11 is not available on this system\n\n" +
                    "Examples of supported cards:\n\n" +
                    "• GeForce GTX 400 series and newer\n" +
                    "• Radeon HD 5000 series and newer\n" +
                    "• Most Intel HD Graphics with DX11 support",
                    "GPU Benchmark",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Closing right after the modal warning means nothing past this point runs without
                // a working runner.
                Close();
                return;
            }

            // The overlay is shown only after a successful start; timer ticks need both overlay
            // and runner to be non-null.
            overlay =
                new GpuBenchmarkOverlay(this);

            overlay.Show();
            overlayTimer.Start();

            // Polls every 100 ms without blocking the UI; the loop ends when the runner reports it
            // has stopped, on a cancel, or when DisposeRunner has set the field to null.
            while (!benchmarkCancelled &&
                   runner != null &&
                   runner.IsRunning)
            {
                await Task.Delay(100);
            }

            // A cancel means Escape has already cleaned up and closed the window, so there is
            // nothing left to finish here.
            if (benchmarkCancelled ||
                runner == null)
            {
                return;
            }

            // The runner is stopped before FinishBenchmark reads its final frame count, memory
            // score and average FPS.
            runner.Stop(false);

            if (benchmarkCancelled)
            {
                return;
            }

            FinishBenchmark();
        }

        /// <summary>
        /// Used by both finish and cancel, so it must cope with a runner that is already gone.
        /// </summary>
        private void DisposeRunner()
        {
            if (runner != null)
            {
                var oldRunner = runner;

                // The field is cleared before Stop and Dispose, so the polling loop and the timer
                // tick see null straight away and stop touching the runner.
                runner = null;

                oldRunner.Stop(false);
                oldRunner.Dispose();
            }
        }

        /// <summary>
        /// The timer is stopped before the overlay closes, so no tick writes into a closed overlay.
        /// </summary>
        private void CloseOverlay()
        {
            overlayTimer?.Stop();

            if (overlay != null)
            {
                overlay.Close();
                overlay = null;
            }
        }

        /// <summary>
        /// Computes the scores, disposes the runner, shows a result window and closes this one.
        /// Every runner value is read before DisposeRunner clears the field.
        /// </summary>
        private void FinishBenchmark()
        {
            // The cursor was hidden since StartBenchmark and has to be visible for the result
            // dialog.
            Mouse.OverrideCursor = null;

            CloseOverlay();

            // The graphics score is simply the frame count; a null runner gives 0.
            int graphicsScore = (int)(runner?.BenchmarkFrames ?? 0);

            int memoryScore = runner?.MemoryScore ?? 0;

            // The weight shrinks the memory score at higher resolutions, down to a quarter at 4320
            // lines.
            double memoryWeight =
                GetMemoryScoreWeight(
                    benchmarkResolution);

            // Worked example: a memory score of 3333 at 1440p with weight 0.75 gives 2499.75,
            // which rounds to 2500.
            int memoryFinalScore =
                (int)Math.Round(
                    memoryScore * memoryWeight,
                    MidpointRounding.AwayFromZero);

            GraphicsScore = graphicsScore;
            MemoryScore = memoryScore;
            // With 12000 frames and the 2500 above, FinalScore is 14500, while MemoryScore keeps
            // the unweighted 3333.
            FinalScore = graphicsScore + memoryFinalScore;

            // The average FPS is read here, because DisposeRunner below sets the field to null.
            double averageFps = runner?.AverageFps ?? 0;

            // The runner has to be released here, since this window closes at the end of the
            // method.
            DisposeRunner();

            benchmarkRunning = false;

            // These brushes are looked up in the application's resources; the cast assumes each
            // resource is a Brush.
            Brush closeButtonBrush =
                (Brush)Application.Current.FindResource(
                    "HdtButtonBrush");

            Brush closeHoverBrush =
                (Brush)Application.Current.FindResource(
                    "HdtButtonHoverBrush");

            Border closeButton =
                new Border
                {
                    Width = 180,
                    Height = 36,
                    Margin = new Thickness(0, 28, 0, 0),
                    HorizontalAlignment =
                        HorizontalAlignment.Center,
                    Background = closeButtonBrush,
                    CornerRadius = new CornerRadius(4),

                    Child = new TextBlock
                    {
                        Text = "CLOSE",
                        Foreground =
                            (Brush)Application.Current.FindResource(
                                "HdtTextBrush"),
                        FontWeight = FontWeights.Bold,
                        HorizontalAlignment =
                            HorizontalAlignment.Center,
                        VerticalAlignment =
                            VerticalAlignment.Center
                    }
                };

            // A borderless window with a transparent background, built in code so that the rounded
            // Border forms its visible edge; it shows the final score large and the component
            // scores below.
            Window resultWindow =
                new Window
                {
                    Width = 520,

                    Height = 360,

                    WindowStartupLocation =
                        WindowStartupLocation.CenterScreen,

                    WindowStyle = WindowStyle.None,

                    ResizeMode = ResizeMode.NoResize,

                    Background = Brushes.Transparent,

                    AllowsTransparency = true,

                    Content =
                        new Border
                        {
                            Background =
                                (Brush)Application.Current.FindResource(
                                    "HdtWindowBrush"),

                            BorderBrush =
                                (Brush)Application.Current.FindResource(
                                    "HdtRedBrush"),

                            BorderThickness =
                                new Thickness(1),

                            CornerRadius =
                                new CornerRadius(10),

                            Padding =
                                new Thickness(24),

                            Child =
                                new StackPanel
                                {
                                    VerticalAlignment =
                                        VerticalAlignment.Center,

                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text =
                                                "GPU Benchmark Score",

                                            Foreground =
                                                (Brush)Application.Current.FindResource(
                                                    "HdtTextBrush"),

                                            FontSize = 22,

                                            FontWeight =
                                                FontWeights.Bold,

                                            HorizontalAlignment =
                                                HorizontalAlignment.Center
                                        },

                                        new TextBlock
                                        {
                                            Text =
                                                FinalScore.ToString(
                                                    "N0"),

                                            Foreground =
                                                (Brush)Application.Current.FindResource(
                                                    "HdtRedBrush"),

                                            FontSize = 56,

                                            FontWeight =
                                                FontWeights.Bold,

                                            HorizontalAlignment =
                                                HorizontalAlignment.Center,

                                            Margin =
                                                new Thickness(
                                                    0,
                                                    14,
                                                    0,
                                                    0)
                                        },

                                        new TextBlock
                                        {
                                            Text =
                                                $"Resolution: {benchmarkResolution}\n" +
                                                $"Mode: {benchmarkMode}\n" +
                                                $"Graphics Score: {graphicsScore:N0}\n" +
                                                $"Memory Score: {memoryScore:N0}\n" +
                                                $"AVG FPS (Graphics Tests): {averageFps:0.0}",

                                            Foreground =
                                                (Brush)Application.Current.FindResource(
                                                    "HdtMutedTextBrush"),

                                            FontSize = 15,

                                            FontWeight =
                                                FontWeights.SemiBold,

                                            HorizontalAlignment =
                                                HorizontalAlignment.Center,

                                            TextAlignment =
                                                TextAlignment.Center,

                                            Margin =
                                                new Thickness(
                                                    0,
                                                    10,
                                                    0,
                                                    0)
                                        },

                                        closeButton
                                    }
                                }
                        }
                };

            // A Border has no button states of its own, so the hover look comes from swapping
            // brushes on enter and leave.
            closeButton.MouseEnter +=
                (s, e) =>
                {
                    closeButton.Background =
                        closeHoverBrush;
                };

            closeButton.MouseLeave +=
                (s, e) =>
                {
                    closeButton.Background =
                        closeButtonBrush;
                };

            // Releasing the left button on the border acts as the button click.
            closeButton.MouseLeftButtonUp +=
                (s, e) =>
                {
                    resultWindow.Close();
                };

            // The result window handles Escape itself, since this window is already closed by
            // then.
            resultWindow.KeyDown +=
                (s, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        resultWindow.Close();
                    }
                };

            // Show is non-modal, so execution goes straight on to Close; the result window stays
            // open after this window is gone.
            resultWindow.Show();

            // Closing here ends the benchmark window whether or not the result window is still
            // open.
            Close();
        }

        /// <summary>
        /// Chooses the memory weight by matching substrings of the resolution text without regard
        /// to case, and checks the largest resolution first.
        /// </summary>
        private double GetMemoryScoreWeight(
            string resolution)
        {
            if (string.IsNullOrWhiteSpace(resolution))
            {
                return 1.0;
            }

            // The largest size is checked first, so text that matches several rules gets the
            // lowest weight: "8K" gives 0.25 even if it also contains "4K".
            if (
                resolution.Contains(
                    "4320",
                    StringComparison.OrdinalIgnoreCase) ||
                resolution.Contains(
                    "8K",
                    StringComparison.OrdinalIgnoreCase))
            {
                return 0.25;
            }

            if (
                resolution.Contains(
                    "2160",
                    StringComparison.OrdinalIgnoreCase) ||
                resolution.Contains(
                    "4K",
                    StringComparison.OrdinalIgnoreCase))
            {
                return 0.50;
            }

            if (
                resolution.Contains(
                    "1440",
                    StringComparison.OrdinalIgnoreCase) ||
                resolution.Contains(
                    "2K",
                    StringComparison.OrdinalIgnoreCase))
            {
                return 0.75;
            }

            // Null, blank, 1080p, 720p and any unmatched text all keep the full memory score.
            return 1.0;
        }

        /// <summary>
        /// Maps the resolution text to pixel sizes by substring, and the first match wins;
        /// "2560x1440" gives (2560, 1440).
        /// </summary>
        private (int, int) ParseResolution(
            string text)
        {
            // The 720 check runs first, so any text containing "720" anywhere maps to 1280x720.
            if (text.Contains("720"))
            {
                return (1280, 720);
            }

            if (text.Contains("1080"))
            {
                return (1920, 1080);
            }

            if (text.Contains("1440"))
            {
                return (2560, 1440);
            }

            if (text.Contains("2160"))
            {
                return (3840, 2160);
            }

            if (text.Contains("4320"))
            {
                return (7680, 4320);
            }

            // Unrecognised text falls back to 1920x1080.
            return (1920, 1080);
        }

        /// <summary>
        /// Only Escape is handled: during a run it cancels and shows the cancel dialog, and
        /// otherwise it just closes the window.
        /// </summary>
        private void Window_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Once the run has finished or already been cancelled, Escape only closes the
                // window.
                if (benchmarkRunning)
                {
                    Mouse.OverrideCursor = null;
                    // The flag is set before cleanup, so a StartBenchmark call still awaiting
                    // Start or Task.Delay sees it when it resumes and returns early.
                    benchmarkCancelled = true;

                    // The overlay and timer go first, then the runner; if Start is still running,
                    // the field is null and StartBenchmark disposes its local runner itself.
                    CloseOverlay();
                    DisposeRunner();

                    benchmarkRunning = false;

                    Brush closeButtonBrush =
                        (Brush)Application.Current.FindResource(
                            "HdtButtonBrush");

                    Brush closeHoverBrush =
                        (Brush)Application.Current.FindResource(
                            "HdtButtonHoverBrush");

                    Border closeButton =
                        new Border
                        {
                            Width = 180,
                            Height = 36,
                            Margin = new Thickness(0, 28, 0, 0),
                            HorizontalAlignment =
                                HorizontalAlignment.Center,
                            Background = closeButtonBrush,
                            CornerRadius = new CornerRadius(4),

                            Child = new TextBlock
                            {
                                Text = "CLOSE",
                                Foreground =
                                    (Brush)Application.Current.FindResource(
                                        "HdtTextBrush"),
                                FontWeight = FontWeights.Bold,
                                HorizontalAlignment =
                                    HorizontalAlignment.Center,
                                VerticalAlignment =
                                    VerticalAlignment.Center
                            }
                        };

                    // Styled like the result window but shorter, with no score; it uses the same
                    // brush-swapping close button.
                    Window cancelWindow =
                        new Window
                        {
                            Width = 520,
                            Height = 240,

                            WindowStartupLocation =
                                WindowStartupLocation.CenterScreen,

                            WindowStyle = WindowStyle.None,

                            ResizeMode = ResizeMode.NoResize,

                            Background = Brushes.Transparent,

                            AllowsTransparency = true,

                            Content =
                                new Border
                                {
                                    Background =
                                        (Brush)Application.Current.FindResource(
                                            "HdtWindowBrush"),

                                    BorderBrush =
                                        (Brush)Application.Current.FindResource(
                                            "HdtRedBrush"),

                                    BorderThickness =
                                        new Thickness(1),

                                    CornerRadius =
                                        new CornerRadius(10),

                                    Padding =
                                        new Thickness(24),

                                    Child =
                                        new StackPanel
                                        {
                                            VerticalAlignment =
                                                VerticalAlignment.Center,

                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    Text =
                                                        "Benchmark canceled",

                                                    Foreground =
                                                        (Brush)Application.Current.FindResource(
                                                            "HdtTextBrush"),

                                                    FontSize = 24,

                                                    FontWeight =
                                                        FontWeights.Bold,

                                                    HorizontalAlignment =
                                                        HorizontalAlignment.Center
                                                },

                                                new TextBlock
                                                {
                                                    Text =
                                                        "Benchmark canceled by user",

                                                    Foreground =
                                                        new SolidColorBrush(
                                                            Color.FromRgb(
                                                                200,
                                                                200,
                                                                200)),

                                                    FontSize = 16,

                                                    HorizontalAlignment =
                                                        HorizontalAlignment.Center,

                                                    Margin =
                                                        new Thickness(
                                                            0,
                                                            18,
                                                            0,
                                                            0)
                                                },

                                                closeButton
                                            }
                                        }
                                }
                        };

                    closeButton.MouseEnter +=
                        (s, ev) =>
                        {
                            closeButton.Background =
                                closeHoverBrush;
                        };

                    closeButton.MouseLeave +=
                        (s, ev) =>
                        {
                            closeButton.Background =
                                closeButtonBrush;
                        };

                    closeButton.MouseLeftButtonUp +=
                        (s, ev) =>
                        {
                            cancelWindow.Close();
                        };

                    cancelWindow.KeyDown +=
                        (s, ev) =>
                        {
                            if (ev.Key == Key.Escape)
                            {
                                cancelWindow.Close();
                            }
                        };

                    // The cancel window is shown non-modally so it stays open after this window
                    // closes on the next line.
                    cancelWindow.Show();
                    // Closing the benchmark window here means the scores are never set on a
                    // cancel.
                    Close();

                    return;
                }

                // Escape outside a run, for example before StartBenchmark sets the flag or after
                // the finish, closes without showing a dialog.
                Close();
            }
        }
    }
}
