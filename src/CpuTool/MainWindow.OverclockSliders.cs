/*
 * Runs the GPU overclock side of the main window: a startup check for an interrupted overclock
 * session, the slider handlers that copy slider values into labels and input boxes, a V/F point
 * editor window built in code, and a pulse effect for buttons. The clock and voltage handlers
 * return early while _isUpdatingOverclockControls is set, and reload their values instead of
 * echoing them when EnsureOverclockControlsUnlocked fails. The editor reads the curve through
 * _nvidiaGpuControl, keeps the edits in arrays sorted by frequency, and applies them on a worker
 * task with a 2500 ms wait. The _vfLast* fields carry the outcome of that apply to
 * RefreshNvidiaVfDisplayState, which must run before the outcome is shown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using Microsoft.Win32;
using WpfGrid = System.Windows.Controls.Grid;
using WpfPanel = System.Windows.Controls.Panel;
using WpfMessageBox = System.Windows.MessageBox;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.D3DCompiler;
using Vortice.Mathematics;
using System.Net.NetworkInformation;
using System.Management;
using CpuTool.Overclock.OC.Nvidia;
using CpuTool.Overclock.OC.Amd;
using CpuTool.Overclock.Safety;

namespace CpuTool
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true once any saved session has been settled and false when it is left pending.
        /// With no session in progress it returns true at once. Each path that settles the session
        /// clears SessionInProgress, GpuVendor and GpuConfiguration and saves them, so a later call
        /// takes the first early return.
        /// </summary>
        private bool CheckAndHandleInterruptedOverclockSession()
        {
            if (!_overclockSessionState.SessionInProgress)
                return true;

            // With no active vendor there is nothing to compare or restore, so the saved session
            // stays in progress and untouched.
            if (_activeOverclockGpuVendor == OverclockGpuVendor.None)
                return false;

            // A mismatch counts only when a configuration was saved. A blank saved value skips
            // this test and goes straight to the recovery dialog. The comparison is ordinal, so
            // the saved and current identities must match exactly, case included.
            string currentConfiguration = GetCurrentGpuConfigurationIdentity();
            if (!string.IsNullOrWhiteSpace(_overclockSessionState.GpuConfiguration)
                && !string.Equals(_overclockSessionState.GpuConfiguration, currentConfiguration, StringComparison.Ordinal))
            {
                // The saved state is cleared and saved before the message is shown, so the stale
                // recovery data is dropped even if the dialog is closed without reading it.
                _overclockSessionState.SessionInProgress = false;
                _overclockSessionState.GpuVendor = string.Empty;
                _overclockSessionState.GpuConfiguration = string.Empty;
                _overclockSessionState.Save();

                new ThemedMessageDialog(
                    "HDTeX - Overclock",
                    "The GPU configuration has changed. Saved overclock recovery settings from the previous GPU configuration were ignored.",
                    "OK",
                    false)
                {
                    Owner = this
                }.ShowDialog();

                return true;
            }

            // The dialog is modal, so Decision is read only after the user has closed it.
            var dialog = new OverclockRecoveryDialog
            {
                Owner = this
            };

            dialog.ShowDialog();

            switch (dialog.Decision)
            {
                case OverclockRecoveryDecision.KeepCurrentSettings:
                    _overclockSessionState.SessionInProgress = false;
                    _overclockSessionState.GpuVendor = string.Empty;
                    _overclockSessionState.GpuConfiguration = string.Empty;
                    _overclockSessionState.Save();
                    return true;

                case OverclockRecoveryDecision.RestoreDefaultSettings:
                    // If the controls are still locked after the restore, the method returns false
                    // and the session stays saved as in progress.
                    RestoreDefaultOverclockSettings();

                    if (_overclockControlsLocked)
                        return false;

                    _overclockSessionState.SessionInProgress = false;
                    _overclockSessionState.GpuVendor = string.Empty;
                    _overclockSessionState.GpuConfiguration = string.Empty;
                    _overclockSessionState.Save();
                    return true;

                // Any other decision, including a dialog closed without a choice, is settled in
                // the same way as KeepCurrentSettings.
                default:
                    _overclockSessionState.SessionInProgress = false;
                    _overclockSessionState.GpuVendor = string.Empty;
                    _overclockSessionState.GpuConfiguration = string.Empty;
                    _overclockSessionState.Save();
                    return true;
            }
        }

        /// <summary>
        /// Echoes the memory clock slider into its label and input box. When the controls are
        /// locked it calls LoadMemoryClockValues instead of echoing the value.
        /// </summary>
        private void MemoryClockSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingOverclockControls)
                return;

            if (!EnsureOverclockControlsUnlocked())
            {
                LoadMemoryClockValues();
                return;
            }

            // Math.Round uses banker's rounding by default, so 12.5 becomes 12 and 13.5 becomes
            // 14. The format "+#;-#;0" shows 150 as "+150 MHz", -75 as "-75 MHz" and 0 as "0 MHz".
            int value = (int)Math.Round(e.NewValue);

            // The null checks let the handler run before the named elements exist, as happens when
            // a slider value is set while the XAML is still loading.
            if (MemoryClockValueText != null)
                MemoryClockValueText.Text = $"{value:+#;-#;0} MHz";

            if (MemoryClockInputTextBox != null)
                MemoryClockInputTextBox.Text = value.ToString();
        }

        /// <summary>
        /// Opens a modal editor for the points of the V/F curve. It works only when the active
        /// vendor is Nvidia, _nvidiaGpuControl exists and a non-empty curve can be read; otherwise
        /// it shows a message and returns.
        /// </summary>
        private void VoltageCurveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeOverclockGpuVendor != OverclockGpuVendor.Nvidia || _nvidiaGpuControl == null)
            {
                WpfMessageBox.Show(this,
                    "Your graphics card voltage settings are not supported.",
                    "Voltage Settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (!_nvidiaGpuControl.TryGetVfCurve(out NvApiVfPoint[] points, out _) || points.Length == 0)
            {
                WpfMessageBox.Show(this,
                    "Your graphics card voltage settings are not supported.",
                    "Voltage Settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Each point is paired with its raw curve index and sorted by effective frequency
            // (base plus offset), highest first, with ties going to the higher voltage. For
            // example, a point at 1800+100 and another at 1900+0 both come to 1900, and the one
            // with more millivolts is listed first. The raw index is kept because Apply uses it as
            // the key for each lock.
            var ordered = points
                .Select((point, index) 
                => new { point, index })
                .OrderByDescending(x => x.point.FrequencyMHz + x.point.FrequencyOffsetMHz)
                .ThenByDescending(x => x.point.VoltageMillivolts)
                .ToArray();

            // current, edited, factoryMHz, target and voltages are parallel arrays in display
            // order, so index i refers to the same point in every one of them.
            var current = ordered
                .Select(x => x.point.FrequencyMHz + x.point.FrequencyOffsetMHz)
                .ToArray();

            // edited is a separate copy, so the SequenceEqual check against current can tell
            // whether anything has changed since the window opened.
            var edited = (int[])current.Clone();

            var factoryMHz = ordered
                .Select(x => x.point.FrequencyMHz)
                .ToArray();

            // target keeps the frequencies as they were when the window opened. It is used only to
            // decide which rows start hidden below 2500 MHz.
            var target = (int[])current.Clone();

            var voltages = ordered
                .Select(x => x.point.VoltageMillivolts)
                .ToArray();

            // The window is borderless and transparent, so the title bar and close button are
            // built by hand below.
            Window editor = new Window
            {
                Title = "HDTeX — Voltage Settings",
                Owner = this,
                Width = 530,
                Height = 820,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                MinWidth = 530,
                MinHeight = 520,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.Transparent,
                Foreground = HdtBrush("HdtTextBrush")
            };

            Border shell = new Border
            {
                BorderBrush = HdtBrush("HdtSoftBorderBrush"),
                BorderThickness = new Thickness(1),
                Background = HdtBrush("HdtPanelBrush"),
                SnapsToDevicePixels = true
            };
            editor.Content = shell;

            DockPanel root = new DockPanel();
            shell.Child = root;

            WpfGrid titleBar = new WpfGrid
            {
                Height = 35,
                Background = HdtBrush("HdtRowBrush")
            };

            titleBar.ColumnDefinitions.Add(new ColumnDefinition());
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock title = new TextBlock
            {
                Text = "HDTeX  —  Voltage Points",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Foreground = HdtBrush("HdtTextBrush"),
                FontWeight = FontWeights.SemiBold
            };

            titleBar.Children.Add(title);

            Button editorClose = new Button
            {
                Content = "✕",
                Width = 40,
                Height = 30,
                Margin = new Thickness(0, 2, 3, 2),
                Style = (Style)FindResource("GrayButtonStyle")
            };

            Grid.SetColumn(editorClose, 1);
            titleBar.Children.Add(editorClose);

            editorClose.Click += (s, args) => editor.Close();

            // DragMove is called only while the left button is pressed, because WPF throws if it
            // is called at any other time.
            titleBar.MouseLeftButtonDown += (s, args) =>
            {
                if (args.ButtonState == MouseButtonState.Pressed)
                    editor.DragMove();
            };

            DockPanel.SetDock(titleBar, Dock.Top);
            root.Children.Add(titleBar);

            DockPanel content = new DockPanel
            {
                Margin = new Thickness(18)
            };

            root.Children.Add(content);

            TextBlock header = new TextBlock
            {
                Text = $"VOLTAGE POINTS  /  {ordered.Length} POINTS",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 12),
                Foreground = HdtBrush("HdtWakeButtonBrush")
            };

            StackPanel topPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical
            };

            header.Margin = new Thickness(0, 0, 0, 5);
            topPanel.Children.Add(header);

            TextBlock warning = new TextBlock
            {
                Text = "EXPERIMENTAL FEATURE — May interfere with manual overclocking. V/F points depend on GPU BIOS settings and may change with GPU load and memory clock settings. Depending on the V/F curve configuration, applying changes may be temporarily unavailable.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = HdtBrush("HdtTextBrush"),
                Opacity = 0.8,
                Margin = new Thickness(0, 0, 0, 12)
            };

            topPanel.Children.Add(warning);

            DockPanel.SetDock(topPanel, Dock.Top);
            content.Children.Add(topPanel);

            StackPanel bottomPanel = new StackPanel
            {
                Margin = new Thickness(0, 12, 0, 0)
            };

            DockPanel.SetDock(bottomPanel, Dock.Bottom);
            content.Children.Add(bottomPanel);

            TextBlock status = new TextBlock
            {
                Text = "",
                TextWrapping = TextWrapping.Wrap,
                Foreground = HdtBrush("HdtTextBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            };

            bottomPanel.Children.Add(status);

            StackPanel buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            bottomPanel.Children.Add(buttons);

            Button defaultButton = new Button
            {
                Content = "Default",
                Width = 135,
                Height = 38,
                MinHeight = 38,
                Margin = new Thickness(5),
                Style = (Style)FindResource("GrayButtonStyle")
            };

            // Apply starts disabled. The TextChanged handler enables it once edited differs from
            // current.
            Button apply = new Button
            {
                Content = "Apply",
                Width = 135,
                Height = 38,
                MinHeight = 38,
                Margin = new Thickness(5),
                Style = (Style)FindResource("GrayButtonStyle"),
                IsEnabled = false
            };

            Button close = new Button
            {
                Content = "Close",
                Width = 135,
                Height = 38,
                MinHeight = 38,
                Margin = new Thickness(5),
                Style = (Style)FindResource("GrayButtonStyle")
            };

            buttons.Children.Add(defaultButton);
            buttons.Children.Add(apply);
            buttons.Children.Add(close);

            close.Click += (s, args) => editor.Close();

            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = Brushes.Transparent
            };

            // Each hex colour literal in the markup is replaced with a theme colour from
            // HdtColorHex before XamlReader.Parse runs, so the parsed style uses the theme's
            // colours. IsDirectionReversed makes the vertical track run from top to bottom.
            Style hdScrollBar = (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='{x:Type ScrollBar}'>
 <Setter Property='Width' Value='13'/>
 <Setter Property='Background' Value='#101A10'/>
 <Setter Property='Template'>
  <Setter.Value>
   <ControlTemplate TargetType='{x:Type ScrollBar}'>
    <Border Background='#101A10' CornerRadius='5' Padding='2'>
     <Track x:Name='PART_Track' IsDirectionReversed='True'>
      <Track.DecreaseRepeatButton>
       <RepeatButton Command='{x:Static ScrollBar.PageUpCommand}' Opacity='0' Focusable='False'/>
      </Track.DecreaseRepeatButton>
      <Track.Thumb>
       <Thumb>
        <Thumb.Template>
         <ControlTemplate TargetType='{x:Type Thumb}'>
          <Border x:Name='Grip' Background='#267D29' CornerRadius='4' BorderBrush='#36963A' BorderThickness='1'/>
          <ControlTemplate.Triggers>
           <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Grip' Property='Background' Value='#37A33B'/></Trigger>
           <Trigger Property='IsDragging' Value='True'><Setter TargetName='Grip' Property='Background' Value='#43B948'/></Trigger>
          </ControlTemplate.Triggers>
         </ControlTemplate>
        </Thumb.Template>
       </Thumb>
      </Track.Thumb>
      <Track.IncreaseRepeatButton>
       <RepeatButton Command='{x:Static ScrollBar.PageDownCommand}' Opacity='0' Focusable='False'/>
      </Track.IncreaseRepeatButton>
     </Track>
    </Border>
   </ControlTemplate>
  </Setter.Value>
 </Setter>
</Style>"
.Replace("#101A10", HdtColorHex("HdtRedDarkBrush"))
.Replace("#267D29", HdtColorHex("HdtRedBrush"))
.Replace("#36963A", HdtColorHex("HdtSoftBorderBrush"))
.Replace("#37A33B", HdtColorHex("HdtRedDimBrush"))
.Replace("#43B948", HdtColorHex("HdtWakeButtonBrush")));

            // Keyed by typeof(ScrollBar), the style is implicit only for scroll bars inside this
            // ScrollViewer.
            scroll.Resources.Add(typeof(ScrollBar), hdScrollBar);

            content.Children.Add(scroll);

            StackPanel list = new StackPanel();
            scroll.Content = list;

            // All the closures below share updating. While it is true, the TextChanged handlers
            // return at once, so text that code writes into a box does not set off another round
            // of propagation.
            var fields = new TextBox[ordered.Length];
            var currentLabels = new TextBlock[ordered.Length];
            var updating = false;
            bool expanded = false;

            Button expand = new Button
            {
                Content = "▼ Show points below 2500 MHz",
                Margin = new Thickness(0, 8, 0, 8),
                Style = (Style)FindResource("GrayButtonStyle")
            };

            // Collects the rows that are collapsed at first, so that the expand button can show or
            // hide them together.
            List<UIElement> hiddenRows = new();

            WpfGrid headerGrid = new WpfGrid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());

            TextBlock AddHeader(string text, int column)
            {
                var tb = new TextBlock
                {
                    Text = text,
                    Foreground = System.Windows.Media.Brushes.Gold,
                    FontWeight = FontWeights.Bold
                };

                Grid.SetColumn(tb, column);
                headerGrid.Children.Add(tb);
                return tb;
            }

            AddHeader("Point / mV", 0);
            AddHeader("Current (MHz)", 1);
            AddHeader("Target (MHz)", 2);

            list.Children.Add(headerGrid);

            bool expandAdded = false;

            // The rows are sorted by descending frequency and target equals current, so every row
            // after the first one below 2500 MHz is also below it. A single expand button
            // therefore goes right before that first row. For example, with targets 2800, 2600,
            // 2450 and 2300, the button sits between the second and third rows, and the last two
            // rows start collapsed.
            for (int i = 0; i < ordered.Length; i++)
            {
                if (!expandAdded && target[i] < 2500)
                {
                    list.Children.Add(expand);
                    expandAdded = true;
                }

                // A for loop has only one i variable, shared by every pass. Copying it gives each
                // row's closures their own index.
                int rowIndex = i;
                WpfGrid row = new WpfGrid
                {
                    Margin = new Thickness(0, 1, 0, 1),
                    Height = 32,
                    Background = HdtBrush("HdtRowBrush")
                };

                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition());

                // The row label shows the raw curve index and the voltage in millivolts, not the
                // display position.
                TextBlock point = new TextBlock
                {
                    Text = $"#{ordered[i].index}  {voltages[i]}",
                    Foreground = HdtBrush("HdtTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };

                TextBlock currentValue = new TextBlock
                {
                    Text = current[i].ToString(),
                    Foreground = HdtBrush("HdtTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };

                TextBox inputBox = new TextBox
                {
                    Text = edited[i].ToString(),
                    Width = 115,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new Thickness(5, 0, 8, 0),
                    FontSize = 13,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
                };

                inputBox.Foreground = HdtBrush("HdtValueTextBrush");
                inputBox.Background = HdtBrush("HdtRowBrush");
                inputBox.BorderBrush = HdtBrush("HdtSoftBorderBrush");

                inputBox.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
                inputBox.VerticalContentAlignment = VerticalAlignment.Center;
                inputBox.Height = 27;
                inputBox.MinWidth = 115;

                fields[i] = inputBox;
                currentLabels[i] = currentValue;

                Grid.SetColumn(point, 0);
                Grid.SetColumn(currentValue, 1);
                Grid.SetColumn(inputBox, 2);

                // A divider border is drawn in each cell. IsHitTestVisible is false so the borders
                // do not take clicks meant for the input box.
                for (int column = 0; column < 3; column++)
                {
                    var divider = new Border
                    {
                        BorderBrush = HdtBrush("HdtSoftBorderBrush"),
                        BorderThickness = new Thickness(0, 0, 1, 1),
                        IsHitTestVisible = false
                    };

                    Grid.SetColumn(divider, column);
                    row.Children.Add(divider);
                }

                point.Margin = new Thickness(8, 0, 0, 0);
                currentValue.Margin = new Thickness(8, 0, 0, 0);
                inputBox.Margin = new Thickness(8, 0, 0, 0);

                row.Children.Add(point);
                row.Children.Add(currentValue);
                row.Children.Add(inputBox);

                if (target[i] < 2500)
                {
                    row.Visibility = Visibility.Collapsed;
                    hiddenRows.Add(row);
                }

                list.Children.Add(row);

                // On a parsed value, the edit spreads outward in both directions. Each neighbour
                // that differs from the new value by more than 150 MHz is overwritten, and each
                // direction stops at the first neighbour within 150. For example, with edited at
                // 2100, 2050, 1990, 1800 and 2300 typed into the third box, the first two and the
                // last change to 2300, so changed is 3. Text that does not parse leaves edited and
                // the Apply state as they were.
                inputBox.TextChanged += (s, args) =>
                {
                    if (updating)
                        return;

                    updating = true;

                    if (int.TryParse(inputBox.Text, out int value))
                    {
                        edited[rowIndex] = value;
                        int changed = 0;

                        for (int j = rowIndex - 1; j >= 0; j--)
                        {
                            if (Math.Abs(edited[j] - value) <= 150)
                                break;

                            edited[j] = value;
                            fields[j].Text = value.ToString();
                            changed++;
                        }

                        for (int j = rowIndex + 1; j < ordered.Length; j++)
                        {
                            if (Math.Abs(edited[j] - value) <= 150)
                                break;

                            edited[j] = value;
                            fields[j].Text = value.ToString();
                            changed++;
                        }

                        // Apply is enabled whenever any value differs from the values the window
                        // opened with, even if no neighbours were changed.
                        apply.IsEnabled = !edited.SequenceEqual(current);

                        if (changed > 0)
                            status.Text = $"{changed} nearby V/F points were updated So the target is ({value} MHz)";
                        else
                            status.Text = "";
                    }

                    inputBox.Foreground = HdtBrush("HdtValueTextBrush");
                    updating = false;
                };

                // An unparsable value is only reported here. The text stays in the box and edited
                // keeps the last value that parsed.
                inputBox.LostFocus += (s, args) =>
                {
                    if (!int.TryParse(inputBox.Text, out _))
                        status.Text = $"Invalid target value : {inputBox.Text}";
                };

                inputBox.KeyDown += (s, args) =>
                {
                    // Enter ends editing by clearing keyboard focus, and the key is marked handled
                    // so it goes no further.
                    if (args.Key == Key.Enter)
                    {
                        Keyboard.ClearFocus();
                        args.Handled = true;
                    }
                };
            }

            // If no row is below 2500 MHz, the button was never added to the list.
            if (!expandAdded)
                expand.Visibility = Visibility.Collapsed;

            expand.Click += (s, args) =>
            {
                expanded = !expanded;
                expand.Content = expanded ? "▲ Hide points below 2500 MHz" : "▼ Show points below 2500 MHz";

                foreach (var row in hiddenRows)
                    row.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            };

            // Resets every box and every entry of edited to the factory base frequencies, with no
            // offsets. updating stops the propagation for each box. Nothing is sent to the driver.
            // Apply stays disabled until the next parsed edit makes edited differ from current.
            defaultButton.Click += (s, args) =>
            {
                updating = true;

                for (int i = 0; i < ordered.Length; i++)
                {
                    edited[i] = factoryMHz[i];
                    fields[i].Text = factoryMHz[i].ToString();
                    fields[i].Foreground = HdtBrush("HdtValueTextBrush");
                }

                apply.IsEnabled = false;
                status.Text = "";
                updating = false;
            };

            // Checks every point in display order and stops at the first failure without sending
            // anything. A target must lie between 500 and 3500 MHz inclusive, and the raw index
            // must be among the editable points. Each point, changed or not, becomes a lock at an
            // absolute frequency with its offsets set to zero. For example, 1950 MHz becomes
            // 1950000 kHz.
            apply.Click += async (s, args) =>
            {
                if (_activeOverclockGpuVendor != OverclockGpuVendor.Nvidia || _nvidiaGpuControl == null)
                {
                    status.Text = "NVIDIA GPU control is not available.";
                    return;
                }

                var validPoints = CpuTool.Overclock.OC.Nvidia.NvApiVfCurveCore.GetEditablePoints();
                var request = new NvApiVfCurveApplyRequest();

                for (int displayIndex = 0; displayIndex < ordered.Length; displayIndex++)
                {
                    int rawIndex = ordered[displayIndex].index;
                    int targetValue = edited[displayIndex];

                    if (targetValue < 500 || targetValue > 3500)
                    {
                        status.Text = $"Target is not in 500 ~ 3500 (MHz) range: {targetValue} MHz";
                        return;
                    }

                    if (!validPoints.Contains(rawIndex))
                    {
                        status.Text = $"Editable points are limited to #{CpuTool.Overclock.OC.Nvidia.NvApiVfCurveCore.MinEditablePointIndex}-#{CpuTool.Overclock.OC.Nvidia.NvApiVfCurveCore.MaxEditablePointIndex} (#{rawIndex} Not Editable Point).";
                        return;
                    }

                    var basePoint = ordered[displayIndex].point;
                    var targetPoint = new NvApiVfPoint
                    {
                        VoltageMicrovolts = basePoint.VoltageMicrovolts,
                        FrequencyKHz = (uint)(targetValue * 1000),
                        FrequencyMHz = targetValue,
                        FrequencyOffsetKHz = 0,
                        FrequencyOffsetMHz = 0
                    };

                    request.Locks[rawIndex] = new NvApiVfCurveLockRequest(targetPoint);
                }

                // These are reset before the call, so the status below never reports the result of
                // an earlier apply.
                _vfLastApplyResult = new NvApiVfApplyResult();
                _vfLastApplyTimedOut = false;
                _vfLastStateKind = NvApiVfState.UnknownError;

                apply.IsEnabled = false;
                status.Text = "Applying V/F point changes... (Default values verified : limited adjustments)";

                // The driver call runs on a thread-pool thread, and its out arguments write
                // directly into the fields. WhenAny waits at most 2500 ms and does not cancel the
                // call. Result is read only when the task has finished, so it never blocks the UI
                // thread.
                var vfTask = System.Threading.Tasks.Task.Run(() => _nvidiaGpuControl!.TryApplyVfCurveRequest(request, out _vfLastApplyResult, out _vfLastApplyFailureReason));

                var completed = await System.Threading.Tasks.Task.WhenAny(vfTask, System.Threading.Tasks.Task.Delay(2500)) == vfTask;
                var ok = completed && vfTask.Result;

                // The timeout flag makes RefreshNvidiaVfDisplayState skip reading from the driver.
                if (!completed)
                {
                    _vfLastApplyTimedOut = true;
                    _vfLastApplyFailureReason = "V/F apply timeout [NvAPI_SetVfCurve]";
                }

                // The UI state of the curve is saved only when the call both finished and returned
                // true.
                if (ok)
                    SaveVfUiState();

                // The state switch below reads _vfLastStateKind after this refresh, which sets it
                // to Locked or Stock from the driver's modified flag; after a timeout, or when the
                // flag can't be read, it keeps its last value.
                RefreshNvidiaVfDisplayState();

                // updating is set so that writing the final texts into the boxes does not start
                // propagation again.
                updating = true;

                // Each entry falls into exactly one group: applied; not applied but with a status
                // seen (rejected); or not applied with no status (unknown). After a timeout the
                // result may have no entries, so all three counts can be zero.
                int appliedPoints = _vfLastApplyResult.Entries.Count(entry => entry.Applied);
                int rejectedPoints = _vfLastApplyResult.Entries.Count(entry => !entry.Applied && entry.SawStatus);
                int unknownResultPoints = _vfLastApplyResult.Entries.Count(entry => !entry.Applied && !entry.SawStatus);

                if (ok)
                {
                    // On success every box turns green and Apply is disabled. current is not
                    // updated, so later edits are still compared with the values the window opened
                    // with.
                    for (int i = 0; i < ordered.Length; i++)
                    {
                        fields[i].Text = edited[i].ToString();
                        fields[i].Foreground = System.Windows.Media.Brushes.Green;
                    }

                    apply.IsEnabled = false;

                    // The message depends on the state read by the refresh: Locked means the
                    // driver reports a modified curve, and Stock means it does not. Any other
                    // state, including a refresh that could not read it, shows the unclear
                    // message.
                    switch (_vfLastStateKind)
                    {
                        case NvApiVfState.Locked:
                            status.Text = "V/F point changes applied.";
                            status.Foreground = System.Windows.Media.Brushes.Green;
                            break;
                        case NvApiVfState.Stock:
                            status.Text = "V/F point changes submitted, but GPU curve still appears stock.";
                            status.Foreground = System.Windows.Media.Brushes.Goldenrod;
                            break;
                        default:
                            status.Text = "V/F point changes submitted, but driver state is unclear.";
                            status.Foreground = System.Windows.Media.Brushes.Goldenrod;
                            break;
                    }
                }
                else
                {
                    // Apply is enabled again so the same edits can be sent once more. The colour
                    // is goldenrod when some points were applied and red when none were.
                    apply.IsEnabled = true;

                    string details = $"Status rejected {rejectedPoints}, unknown result {unknownResultPoints}";
                    if (!string.IsNullOrWhiteSpace(_vfLastApplyFailureReason))
                        details += $", reason: {_vfLastApplyFailureReason}";
                    if (_vfLastApplyResult != null && !string.IsNullOrWhiteSpace(_vfLastApplyResult.MissingRawIndices))
                        details += $", missing={_vfLastApplyResult.MissingRawIndices}";

                    status.Text = $"V/F point change not applied. {details}";
                    status.Foreground = appliedPoints > 0 ? System.Windows.Media.Brushes.Goldenrod : System.Windows.Media.Brushes.Red;
                }

                updating = false;
            };

            editor.ShowDialog();
        }

        /// <summary>
        /// These fields are written by the Apply handler, partly from the worker task through out
        /// arguments, and read by RefreshNvidiaVfDisplayState and the status message.
        /// _vfLastStateKind starts at UnknownError.
        /// </summary>
        private NvApiVfApplyResult _vfLastApplyResult = new NvApiVfApplyResult();
        private bool _vfLastApplyTimedOut;
        private NvApiVfState _vfLastStateKind = NvApiVfState.UnknownError;
        private string _vfLastApplyFailureReason = string.Empty;

        /// <summary>
        /// Reads whether the driver curve now differs from stock into _vfLastStateKind, then sets
        /// the V/F marker from the saved curve targets. After a timeout the apply may still be
        /// running in the driver, so nothing is read and the state stays UnknownError.
        /// </summary>
        private void RefreshNvidiaVfDisplayState()
        {
            if (_vfLastApplyTimedOut || _nvidiaGpuControl == null)
                return;

            // If the modified flag cannot be read, _vfLastStateKind keeps its value.
            // RestoreVfUiState still runs in that case.
            if (_nvidiaGpuControl.TryIsVfCurveModified(out bool modified, out _))
                _vfLastStateKind = modified ? NvApiVfState.Locked : NvApiVfState.Stock;

            RestoreVfUiState();
        }

        /// <summary>
        /// Echoes the voltage slider. _vfVoltageEdited is set only when the slider has mouse
        /// capture or keyboard focus, so a value set from code does not mark it. The label is left
        /// alone while _hdtexVfModeActive is set, but the input box is always updated.
        /// </summary>
        private void VoltageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingOverclockControls)
                return;

            if (!EnsureOverclockControlsUnlocked())
            {
                LoadVoltageValues();
                return;
            }

            int value = (int)Math.Round(e.NewValue);

            if (VoltageSlider.IsMouseCaptureWithin || VoltageSlider.IsKeyboardFocusWithin)
                _vfVoltageEdited = true;

            if (VoltageValueText != null && !_hdtexVfModeActive)
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        // Nvidia shows a signed offset with no unit (25 as "+25", -10 as "-10").
                        // Amd shows plain millivolts ("25 mV").
                        VoltageValueText.Text = value > 0 ? $"+{value}" : value.ToString();
                        break;
                    case OverclockGpuVendor.Amd:
                        VoltageValueText.Text = $"{value} mV";
                        break;
                    default:
                        VoltageValueText.Text = value.ToString();
                        break;
                }
            }

            if (VoltageInputTextBox != null)
                VoltageInputTextBox.Text = value.ToString();
        }

        /// <summary>
        /// Echoes the power limit slider without an unlock check. Nvidia shows watts ("250 W"), Amd
        /// shows a signed percentage ("+10%", "-5%", "0%"), and any other vendor shows the bare
        /// number.
        /// </summary>
        private void PowerLimitSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingOverclockControls)
                return;

            int value = (int)Math.Round(e.NewValue);

            if (PowerLimitValueText != null)
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        PowerLimitValueText.Text = $"{value} W";
                        break;
                    case OverclockGpuVendor.Amd:
                        PowerLimitValueText.Text = $"{value:+#;-#;0}%";
                        break;
                    default:
                        PowerLimitValueText.Text = value.ToString();
                        break;
                }
            }

            if (PowerLimitInputTextBox != null)
                PowerLimitInputTextBox.Text = value.ToString();
        }

        /// <summary>
        /// Follows the memory clock handler. It also sets _vfCoreEdited, but only when the change
        /// comes from the user interacting with the slider.
        /// </summary>
        private void CoreClockSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingOverclockControls)
                return;

            if (!EnsureOverclockControlsUnlocked())
            {
                LoadCoreClockValues();
                return;
            }

            int value = (int)Math.Round(e.NewValue);

            if (CoreClockSlider.IsMouseCaptureWithin || CoreClockSlider.IsKeyboardFocusWithin)
                _vfCoreEdited = true;

            if (CoreClockValueText != null)
                CoreClockValueText.Text = $"{value:+#;-#;0} MHz";

            if (CoreClockInputTextBox != null)
                CoreClockInputTextBox.Text = value.ToString();
        }

        /// <summary>
        /// The label is always updated. The speed is applied and saved only in Manual mode and only
        /// for changes made on the slider by the user, so during a drag each value change applies
        /// and saves at once.
        /// </summary>
        private void FanSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (FanSpeedValueText == null || FanSpeedSlider == null)
                return;

            int value = (int)Math.Round(e.NewValue);
            FanSpeedValueText.Text = $"{value}%";

            if (_fanControlMode != FanControlMode.Manual)
                return;

            if (!FanSpeedSlider.IsMouseCaptureWithin && !FanSpeedSlider.IsKeyboardFocusWithin)
                return;

            ApplyManualFanSpeed();
            SaveCurrentFanControlState();
        }
        /// <summary>
        /// Stopping any existing pulse first keeps at most one timer per button in pulseTimers. The
        /// background switches every 500 ms, so one full light-and-dark cycle takes a second.
        /// </summary>
        private void StartPulse(Button btn)
        {
            StopPulse(btn);

            DispatcherTimer timer = new DispatcherTimer();
            bool state = false;

            timer.Interval = TimeSpan.FromMilliseconds(500);

            timer.Tick += (s, e) =>
            {
                state = !state;
                btn.Background = state ? LightGrayBrush : DarkGrayBrush;
            };

            pulseTimers[btn] = timer;
            timer.Start();
        }

        /// <summary>
        /// The background is reset to DarkGrayBrush even when no timer was registered for the
        /// button.
        /// </summary>
        private void StopPulse(Button btn)
        {
            if (pulseTimers.TryGetValue(btn, out var t))
            {
                t.Stop();
                pulseTimers.Remove(btn);
            }

            btn.Background = DarkGrayBrush;
        }
    }
}
