/*
 * Hosts a borderless black window whose handle a Direct3D runner renders into, plus a separate
 * overlay window for live FPS and sensor readings. On Loaded it builds the WPF content, starts the
 * runner and hooks the native window procedure so Escape is caught at the message level. Runner
 * events are posted to the Dispatcher before they touch WPF state. Each throttled FPS tick polls
 * both sensor providers and updates per-key maxima. When the runner finishes, the maxima are
 * attached to the result and a summary is shown, after which Escape closes the window. Closing
 * removes the hook and the overlay, and stops and disposes any remaining runner.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace CpuTool.Tools.GpuStress
{
    public class GpuStressWindow : Window
    {
        /// <summary>
        /// Both providers are enumerated directly in UpdateMaxSensors on every throttled tick, so
        /// they must return non-null dictionaries.
        /// </summary>
        private readonly Func<Dictionary<string, double>> getGpuSensors;
        private readonly Func<Dictionary<string, double>> getCpuSensors;
        /// <summary>
        /// Optional callback, invoked from ShowSummary after the sensor maxima are attached and
        /// before the overlay shows the summary.
        /// </summary>
        private readonly Action<GpuStressResult> testFinished;
        private readonly int renderWidth;
        private readonly int renderHeight;
        private readonly GpuStressLevel stressLevel;
        private readonly bool fullscreen;
        private readonly int durationSeconds;

        private GpuStressOverlay overlayWindow;
        private GpuStressDirect3DRunner runner;

        private Grid rootGrid;
        private TextBlock overlayText;
        /// <summary>
        /// Once true, Escape closes the window instead of stopping the test, Ctrl+C copying is
        /// enabled, and queued overlay refreshes return early.
        /// </summary>
        private bool summaryVisible = false;
        private HwndSource hwndSource;
        /// <summary>
        /// Declared as an int so Interlocked.Exchange can set it atomically. The first Escape sets
        /// it to 1, and later presses before the summary return without queuing another Stop.
        /// </summary>
        private int stopRequested = 0;

        /// <summary>
        /// Running maximum for each sensor key across the whole test, attached to the result in
        /// ShowSummary.
        /// </summary>
        private readonly Dictionary<string, double> maxGpuSensors = new Dictionary<string, double>();
        private readonly Dictionary<string, double> maxCpuSensors = new Dictionary<string, double>();

        /// <summary>
        /// Win32 ids for key-down and system key-down messages (the latter is sent when Alt is held
        /// or F10 is pressed), plus the Escape virtual-key code, all checked in WndProc.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int VK_ESCAPE = 0x1B;

        public GpuStressWindow(
            int width,
            int height,
            GpuStressLevel level,
            bool fullscreenMode,
            int selectedDurationSeconds,
            Func<Dictionary<string, double>> gpuSensorProvider,
            Func<Dictionary<string, double>> cpuSensorProvider,
            Action<GpuStressResult> finishedCallback = null)
        {
            renderWidth = width;
            renderHeight = height;
            stressLevel = level;
            fullscreen = fullscreenMode;
            durationSeconds = selectedDurationSeconds;
            getGpuSensors = gpuSensorProvider;
            getCpuSensors = cpuSensorProvider;
            testFinished = finishedCallback;

            BuildWindow();
        }

        /// <summary>
        /// Both branches remove the window chrome. Only fullscreen maximizes the window and keeps
        /// it topmost. Windowed mode stays at the render size, centred on screen.
        /// </summary>
        private void BuildWindow()
        {
            Title = "GPU Stress Test";
            Background = Brushes.Black;
            Foreground = Brushes.White;
            Focusable = true;

            Width = renderWidth;
            Height = renderHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            if (fullscreen)
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                Topmost = true;
            }
            else
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                AllowsTransparency = false;
            }

            KeyDown += GpuStressWindow_KeyDown;
            // The handler is attached to both events. Every branch that acts sets Handled in the
            // tunnelling pass, so the bubbling KeyDown call for the same press is skipped.
            PreviewKeyDown += GpuStressWindow_KeyDown;
            Loaded += GpuStressWindow_Loaded;
            Closed += GpuStressWindow_Closed;

            // Focus is taken back on every activation so that key presses reach this window's
            // handlers.
            Activated += (s, e) =>
            {
                ForceKeyboardFocus();
            };
        }

        /// <summary>
        /// Order matters. CreateTestScreen assigns escInfoText before Escape can be handled,
        /// StartRunner needs the window handle that exists by Loaded, and the focus request is
        /// queued at ApplicationIdle so it runs after the overlay has been shown.
        /// </summary>
        private void GpuStressWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CreateTestScreen();

            StartRunner();

            // HwndSource.FromHwnd can return null, so adding the hook is conditional.
            hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            hwndSource?.AddHook(WndProc);

            Dispatcher.BeginInvoke(new Action(ForceKeyboardFocus), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void ForceKeyboardFocus()
        {
            Activate();
            Focus();
            Keyboard.Focus(this);
        }

        /// <summary>
        /// Runs before WPF's own keyboard processing. Marking Escape as handled keeps WPF from also
        /// raising key events for that press.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)
            {
                // For key messages, wParam carries the virtual-key code.
                if (wParam.ToInt32() == VK_ESCAPE)
                {
                    HandleEscape();
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// All three elements share the grid's single cell. The red 2 px border frames the area,
        /// the status text sits at the top left and the hint sits at the bottom centre.
        /// </summary>
        private void CreateTestScreen()
        {
            rootGrid = new Grid
            {
                Background = Brushes.Black
            };

            var border = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(180, 35, 35)),
                BorderThickness = new Thickness(2),
                Background = Brushes.Transparent
            };

            rootGrid.Children.Add(border);

            overlayText = new TextBlock
            {
                Text = "Starting GPU Stress Test...",
                Foreground = Brushes.Lime,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(12),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            rootGrid.Children.Add(overlayText);

            var escInfo = new TextBlock
            {
                Text = "Press ESC to stop test",
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 15)
            };

            rootGrid.Children.Add(escInfo);

            Content = rootGrid;

            // Kept so that HandleEscape and ShowSummary can rewrite the hint text.
            escInfoText = escInfo;
        }

        private TextBlock escInfoText;

        /// <summary>
        /// Stores the first reading seen for each key, then replaces it only with a larger value.
        /// For example, Temp readings of 60, 72 and 70 leave 72. Keys missing from a later snapshot
        /// keep their old maximum.
        /// </summary>
        private void UpdateMaxSensors(
            Dictionary<string, double> currentSensors,
            Dictionary<string, double> maxSensors)
        {
            foreach (var sensor in currentSensors)
            {
                if (!maxSensors.ContainsKey(sensor.Key))
                {
                    maxSensors[sensor.Key] = sensor.Value;
                }
                else if (sensor.Value > maxSensors[sensor.Key])
                {
                    maxSensors[sensor.Key] = sensor.Value;
                }
            }
        }

        /// <summary>
        /// The overlay is shown first. The runner receives this window's handle to render into, and
        /// both handlers are subscribed before Start so that early events are not lost.
        /// </summary>
        private void StartRunner()
        {
            overlayWindow = new GpuStressOverlay(this);
            overlayWindow.Show();

            IntPtr hwnd = new WindowInteropHelper(this).Handle;

            runner = new GpuStressDirect3DRunner(
                hwnd,
                renderWidth,
                renderHeight,
                stressLevel,
                durationSeconds);

            runner.FpsUpdated += Runner_FpsUpdated;
            runner.TestFinished += Runner_TestFinished;

            runner.Start();
        }

        /// <summary>
        /// MinValue guarantees that the first FPS tick passes the 100 ms throttle.
        /// </summary>
        private DateTime lastOverlayUpdateUtc = DateTime.MinValue;

        private void Runner_FpsUpdated(double fps, TimeSpan elapsed)
        {
            var now = DateTime.UtcNow;

            // Allows at most one refresh per 100 ms. Ticks at 0, 40, 90 and 130 ms refresh only at
            // 0 and 130.
            if ((now - lastOverlayUpdateUtc).TotalMilliseconds < 100)
            {
                return;
            }

            lastOverlayUpdateUtc = now;

            // Background priority lets input and rendering go first. The null and summary check
            // drops refreshes that were queued before ShowSummary disposed and cleared the runner.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (runner == null || summaryVisible)
                {
                    return;
                }

                // Sensors are sampled only at this throttled rate, so the maxima are the largest
                // sampled readings.
                var gpuSensors = getGpuSensors();
                var cpuSensors = getCpuSensors();

                UpdateMaxSensors(gpuSensors, maxGpuSensors);
                UpdateMaxSensors(cpuSensors, maxCpuSensors);

                overlayWindow?.UpdateOverlay(
                    stressLevel,
                    renderWidth,
                    renderHeight,
                    elapsed,
                    durationSeconds,
                    fps,
                    runner?.TotalFrames ?? 0,
                    gpuSensors,
                    cpuSensors);
            }));
        }

        /// <summary>
        /// Posted to the UI thread without blocking the runner's caller.
        /// </summary>
        private void Runner_TestFinished(GpuStressResult result)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowSummary(result);
            }));
        }

        /// <summary>
        /// Ctrl+C works only after the summary is shown and copies the overlay text. Empty or
        /// whitespace text leaves the clipboard unchanged, but the key is still marked handled.
        /// </summary>
        private void GpuStressWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (summaryVisible &&
                (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                e.Key == Key.C)
            {
                string overlaySnapshot = overlayWindow?.GetOverlayText() ?? "";
                if (!string.IsNullOrWhiteSpace(overlaySnapshot))
                {
                    Clipboard.SetText(overlaySnapshot);
                }

                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                HandleEscape();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Works in two stages. After the summary it closes the overlay and this window. Before the
        /// summary only the first call gets past the Exchange, because Exchange returns the
        /// previous value. The runner is copied to a local so the worker stops that instance even
        /// if the field is cleared later. Stop runs on the thread pool so the UI thread is not
        /// blocked while the runner stops.
        /// </summary>
        private void HandleEscape()
        {
            if (summaryVisible)
            {
                overlayWindow?.Close();
                overlayWindow = null;
                Close();
                return;
            }

            if (Interlocked.Exchange(ref stopRequested, 1) == 1)
            {
                return;
            }

            if (escInfoText != null)
            {
                escInfoText.Text = "Stopping test...";
            }

            GpuStressDirect3DRunner localRunner = runner;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                localRunner?.Stop(cancelledByUser: true);
            });
        }

        /// <summary>
        /// In fullscreen the window returns to normal size, no longer topmost, and is centred in
        /// the work area. A 1920x1040 work area with a 1280x720 render size gives Left 320 and Top
        /// 160.
        /// </summary>
        private void ShowSummary(GpuStressResult result)
        {
            summaryVisible = true;

            if (fullscreen)
            {
                Topmost = false;
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;

                Width = renderWidth;
                Height = renderHeight;

                Left = (SystemParameters.WorkArea.Width - Width) / 2;
                Top = (SystemParameters.WorkArea.Height - Height) / 2;
            }

            // The overlay is recreated if it was cleared, so ShowSummary below always has a
            // target.
            if (overlayWindow == null)
            {
                overlayWindow = new GpuStressOverlay(this);
                overlayWindow.Show();
            }

            // Attached before the callback so that both the callback and the overlay summary see
            // the sensor maxima.
            result.MaxGpuSensors = maxGpuSensors;
            result.MaxCpuSensors = maxCpuSensors;

            testFinished?.Invoke(result);

            overlayWindow.ShowSummary(result);

            // The handlers are detached before Dispose so the disposed runner no longer calls back
            // into this window. Clearing the field makes pending refreshes and the Closed handler
            // skip it.
            if (runner != null)
            {
                runner.FpsUpdated -= Runner_FpsUpdated;
                runner.TestFinished -= Runner_TestFinished;
                runner.Dispose();
                runner = null;
            }

            if (escInfoText != null)
            {
                escInfoText.Text = "Press ESC to close";
            }
        }

        /// <summary>
        /// Builds a centred panel with the status line, orange-red when cancelled by the user and
        /// green otherwise, followed by duration, frame and FPS lines.
        /// </summary>
        private UIElement CreateSummaryContent(GpuStressResult result)
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            panel.Children.Add(new TextBlock
            {
                Text = result.StatusText,
                Foreground = result.CancelledByUser ? Brushes.OrangeRed : Brushes.LimeGreen,
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas"),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            });

            panel.Children.Add(new TextBlock
            {
                Text =
                    $"Duration: {result.Duration:hh\\:mm\\:ss}\n" +
                    $"Total Frames: {result.TotalFrames}\n" +
                    $"AVG FPS: {result.AverageFps:0.0}\n" +
                    $"MAX FPS: {result.MaxFps:0.0}",
                Foreground = Brushes.White,
                FontSize = 18,
                FontFamily = new FontFamily("Consolas"),
                TextAlignment = TextAlignment.Center
            });

            return panel;
        }

        /// <summary>
        /// Removes the message hook and closes the overlay before dealing with the runner.
        /// </summary>
        private void GpuStressWindow_Closed(object sender, EventArgs e)
        {
            hwndSource?.RemoveHook(WndProc);
            hwndSource = null;

            overlayWindow?.Close();
            overlayWindow = null;

            // If the window closes during a test, the runner is stopped synchronously on the UI
            // thread here, as cancelled by the user.
            if (runner != null)
            {
                runner.FpsUpdated -= Runner_FpsUpdated;
                runner.TestFinished -= Runner_TestFinished;

                // The IsRunning check skips a runner that has already finished. Because the
                // handlers were detached first, this Stop cannot post ShowSummary to the closed
                // window.
                if (runner.IsRunning)
                {
                    runner.Stop(cancelledByUser: true);
                }

                runner.Dispose();
                runner = null;
            }
        }
    }
}
