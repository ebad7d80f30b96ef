/*
 * Builds the GPU benchmark test-picker popup, runs the chosen tests and lists recent scores,
 * starts timed CPU stress runs, and provides helpers for motherboard fan channels. These helpers
 * walk the hardware tree, classify and pair fan sensors with controls, read temperature sources,
 * and persist per-channel settings to JSON. The picker writes check states into
 * _gpuBenchmarkTestSelection, which RunSelectedGpuBenchmark turns into scene numbers for
 * GpuBenchmarkService.Run; scores are then reloaded from the service to rebuild the panel. Both
 * stress handlers share one cancellation source and stopwatch, so starting a run cancels the
 * pending timeout of the previous one. Fan settings live in _savedBoardFanStates, keyed by
 * hardware and control identifiers, and are not saved while loading or before the fans are
 * initialized.
 */
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
namespace CpuTool;

public partial class MainWindow : Window, IComponentConnector
{
	/// <summary>
	/// Acts as a toggle for the test-picker popup. Each click builds a fresh ContextMenu with
	/// templates created in code, seeded from the current selection array.
	/// </summary>
	private void StartGpuBenchmarkButton_Click(object sender, RoutedEventArgs e)
	{
		// A test item click sets this flag. The next button click only clears it and returns
		// without opening a menu.
		if (_suppressNextGpuBenchmarkMenuOpen)
		{
			_suppressNextGpuBenchmarkMenuOpen = false;
			return;
		}
		// Clicking the button while the menu is open closes it instead of stacking a second menu.
		if (_gpuBenchmarkTestMenu?.IsOpen == true)
		{
			_gpuBenchmarkTestMenu.IsOpen = false;
			return;
		}
		Brush hdtPanelBrush = (Brush)FindResource("HdtPanelBrush");
		Brush hdtTextBrush = (Brush)FindResource("HdtTextBrush");
		Brush hdtSoftBorderBrush = (Brush)FindResource("HdtSoftBorderBrush");
		Brush hdtButtonHoverBrush = (Brush)FindResource("HdtButtonHoverBrush");
		Brush hdtButtonBrush = (Brush)FindResource("HdtButtonBrush");
		// MinWidth ties the popup to the button width, so it is never narrower than the button.
		ContextMenu contextMenu = new ContextMenu
		{
			PlacementTarget = StartGpuBenchmarkButton,
			Placement = PlacementMode.Bottom,
			MinWidth = StartGpuBenchmarkButton.ActualWidth,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0.0),
			Padding = new Thickness(0.0)
		};
		// Replaces the default menu chrome with a single bordered panel. The ItemsPresenter inside
		// it is where the menu items are laid out.
		ControlTemplate controlTemplate = new ControlTemplate(typeof(ContextMenu));
		FrameworkElementFactory frameworkElementFactory = new FrameworkElementFactory(typeof(Border));
		frameworkElementFactory.SetValue(Border.BackgroundProperty, hdtPanelBrush);
		frameworkElementFactory.SetValue(Border.BorderBrushProperty, hdtSoftBorderBrush);
		frameworkElementFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1.0));
		frameworkElementFactory.SetValue(Border.PaddingProperty, new Thickness(4.0));
		FrameworkElementFactory frameworkElementFactory2 = new FrameworkElementFactory(typeof(ItemsPresenter));
		frameworkElementFactory.AppendChild(frameworkElementFactory2);
		controlTemplate.VisualTree = frameworkElementFactory;
		contextMenu.Template = controlTemplate;
		// One checkable item per test name. The same index reads _gpuBenchmarkTestSelection, so
		// that array must be at least as long as _gpuBenchmarkTestNames.
		for (int i = 0; i < _gpuBenchmarkTestNames.Length; i++)
		{
			// A C# for-loop variable is shared across iterations. Copying it lets each click
			// handler capture its own index instead of the final value of i.
			int testIndex = i;
			MenuItem menuItem2 = new MenuItem
			{
				IsCheckable = true,
				IsChecked = _gpuBenchmarkTestSelection[testIndex],
				Height = 28.0,
				Background = hdtPanelBrush,
				Foreground = hdtTextBrush
			};
			ControlTemplate controlTemplate3 = new ControlTemplate(typeof(MenuItem));
			FrameworkElementFactory frameworkElementFactory5 = new FrameworkElementFactory(typeof(Border));
			// Named so the hover trigger below can target this border through the setter's
			// TargetName.
			frameworkElementFactory5.Name = "ItemBorder";
			frameworkElementFactory5.SetValue(Border.BackgroundProperty, hdtPanelBrush);
			frameworkElementFactory5.SetValue(Border.PaddingProperty, new Thickness(8.0, 0.0, 5.0, 0.0));
			FrameworkElementFactory frameworkElementFactory6 = new FrameworkElementFactory(typeof(Grid));
			FrameworkElementFactory frameworkElementFactory7 = new FrameworkElementFactory(typeof(TextBlock));
			frameworkElementFactory7.SetValue(TextBlock.TextProperty, _gpuBenchmarkTestNames[testIndex]);
			frameworkElementFactory7.SetValue(TextBlock.ForegroundProperty, hdtTextBrush);
			frameworkElementFactory7.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			// The 30-unit right margin keeps the label clear of the 22-wide check mark, which
			// shares the same grid cell on the right.
			frameworkElementFactory7.SetValue(FrameworkElement.MarginProperty, new Thickness(0.0, 0.0, 30.0, 0.0));
			frameworkElementFactory6.AppendChild(frameworkElementFactory7);
			FrameworkElementFactory frameworkElementFactory8 = new FrameworkElementFactory(typeof(TextBlock));
			frameworkElementFactory8.Name = "CheckMark";
			frameworkElementFactory8.SetValue(TextBlock.TextProperty, "✓");
			frameworkElementFactory8.SetValue(TextBlock.ForegroundProperty, hdtTextBrush);
			frameworkElementFactory8.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
			frameworkElementFactory8.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
			frameworkElementFactory8.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			frameworkElementFactory8.SetValue(FrameworkElement.WidthProperty, 22.0);
			frameworkElementFactory8.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
			// Hidden by default. The IsChecked trigger below makes it visible, so the mark follows
			// the item's check state without code.
			frameworkElementFactory8.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
			frameworkElementFactory6.AppendChild(frameworkElementFactory8);
			frameworkElementFactory5.AppendChild(frameworkElementFactory6);
			controlTemplate3.VisualTree = frameworkElementFactory5;
			Trigger trigger2 = new Trigger
			{
				Property = MenuItem.IsCheckedProperty,
				Value = true
			};
			trigger2.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "CheckMark"));
			controlTemplate3.Triggers.Add(trigger2);
			Trigger trigger3 = new Trigger
			{
				Property = UIElement.IsMouseOverProperty,
				Value = true
			};
			trigger3.Setters.Add(new Setter(Border.BackgroundProperty, hdtButtonHoverBrush, "ItemBorder"));
			controlTemplate3.Triggers.Add(trigger3);
			menuItem2.Template = controlTemplate3;
			// Stores the item's check state into the shared selection array, then closes the menu.
			// That selection is what RunSelectedGpuBenchmark reads later.
			menuItem2.Click += delegate
			{
				_gpuBenchmarkTestSelection[testIndex] = menuItem2.IsChecked;
				_suppressNextGpuBenchmarkMenuOpen = true;
				// The close is posted through the dispatcher at Input priority rather than done
				// inside the click handler itself.
				Dispatcher.BeginInvoke(new Action(delegate
				{
					contextMenu.IsOpen = false;
				}), DispatcherPriority.Input);
			};
			contextMenu.Items.Add(menuItem2);
		}
		contextMenu.Items.Add(new Separator
		{
			Margin = new Thickness(0.0, 3.0, 0.0, 3.0),
			Background = hdtSoftBorderBrush
		});
		// The start entry is a MenuItem styled as a wide button. It does not take part in the
		// selection array.
		MenuItem menuItem3 = new MenuItem
		{
			Height = 48.0,
			Background = hdtButtonBrush,
			Foreground = hdtTextBrush,
			FontWeight = FontWeights.Bold,
			FontSize = 14.0
		};
		ControlTemplate controlTemplate4 = new ControlTemplate(typeof(MenuItem));
		FrameworkElementFactory frameworkElementFactory9 = new FrameworkElementFactory(typeof(Border));
		frameworkElementFactory9.Name = "StartBorder";
		frameworkElementFactory9.SetValue(Border.BackgroundProperty, hdtButtonBrush);
		frameworkElementFactory9.SetValue(Border.BorderBrushProperty, hdtSoftBorderBrush);
		frameworkElementFactory9.SetValue(Border.BorderThicknessProperty, new Thickness(1.0));
		FrameworkElementFactory frameworkElementFactory10 = new FrameworkElementFactory(typeof(TextBlock));
		frameworkElementFactory10.SetValue(TextBlock.TextProperty, "START SELECTED TESTS");
		frameworkElementFactory10.SetValue(TextBlock.ForegroundProperty, hdtTextBrush);
		frameworkElementFactory10.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
		frameworkElementFactory10.SetValue(TextBlock.FontSizeProperty, 16.0);
		frameworkElementFactory10.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
		frameworkElementFactory10.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		frameworkElementFactory9.AppendChild(frameworkElementFactory10);
		controlTemplate4.VisualTree = frameworkElementFactory9;
		Trigger startHoverTrigger = new Trigger
		{
			Property = UIElement.IsMouseOverProperty,
			Value = true
		};
		startHoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hdtButtonHoverBrush, "StartBorder"));
		controlTemplate4.Triggers.Add(startHoverTrigger);
		menuItem3.Template = controlTemplate4;
		// Closes the popup first, then runs the benchmark synchronously with the current
		// selection.
		menuItem3.Click += delegate
		{
			contextMenu.IsOpen = false;
			RunSelectedGpuBenchmark();
		};
		contextMenu.Items.Add(menuItem3);
		// Kept so the next button click can detect an open menu. The Closed handler clears it,
		// however the menu closes.
		_gpuBenchmarkTestMenu = contextMenu;
		contextMenu.Closed += delegate
		{
			_gpuBenchmarkTestMenu = null;
		};
		contextMenu.IsOpen = true;
	}

	private void RunSelectedGpuBenchmark()
	{
		// Scene numbers (1-6) of the checked tests, in ascending order. For example, a selection
		// of {true,false,true} gives [1,3].
		int[] sceneNumbers = (from i in Enumerable.Range(0, _gpuBenchmarkTestSelection.Length)
			where _gpuBenchmarkTestSelection[i]
			select i + 1).ToArray();
		if (sceneNumbers.Length == 0)
		{
			MessageBox.Show("Select at least one GPU test.", "GPU Benchmark", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		// Uses the combo boxes' displayed text. If nothing is selected it falls back to "1920x1080
		// (1080P)" and "Standard".
		string resolution = (GpuBenchmarkResolutionBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "1920x1080 (1080P)";
		string preset = (GpuBenchmarkModeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Standard";
		// The two sensor delegates are passed uncalled, for the service to use during the run. A
		// null result leaves the score text and panel unchanged.
		GpuBenchmarkResult gpuBenchmarkResult = GpuBenchmarkService.Run(this, overlayGpuName, resolution, preset, GetGpuStressSensorsForTest, GetCpuStressSensorsForTest, sceneNumbers);
		if (gpuBenchmarkResult != null)
		{
			GpuScoreText.Text = gpuBenchmarkResult.Score.ToString("N0");
			RefreshGpuBenchmarkPanel();
		}
	}

	/// <summary>
	/// Shows every stored result in a modal dialog, then rebuilds the recent-score panel once it
	/// closes.
	/// </summary>
	private void AllGpuScores_Click(object sender, RoutedEventArgs e)
	{
		new GpuScoresWindow(GpuBenchmarkService.LoadResults())
		{
			Owner = this
		}.ShowDialog();
		RefreshGpuBenchmarkPanel();
	}

	private void RefreshGpuBenchmarkPanel()
	{
		LastGpuScoresPanel.Children.Clear();
		// Keeps the five newest results by Date. For example, seven stored runs show only the
		// latest five, with the newest first.
		List<GpuBenchmarkResult> list = GpuBenchmarkService.LoadResults().OrderByDescending((GpuBenchmarkResult x) => x.Date).Take(5).ToList();
		if (list.Count == 0)
		{
			// With no stored results the headline score shows "-" and the list stays empty.
			GpuScoreText.Text = "-";
			return;
		}
		// The headline shows the newest score, which is not necessarily the highest.
		GpuScoreText.Text = list[0].Score.ToString("N0");
		foreach (GpuBenchmarkResult item in list)
		{
			LastGpuScoresPanel.Children.Add(new TextBlock
			{
				Text = $"{item.Date:dd.MM.yyyy HH:mm}   {item.Score:N0}",
				Foreground = (Brush)FindResource("HdtMutedTextBrush"),
				FontSize = 12.0,
				Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
			});
		}
	}

	/// <summary>
	/// Asks for confirmation, then starts a standard load and waits the chosen duration before
	/// stopping it and showing the result dialog.
	/// </summary>
	private async void CpuStressButton_Click(object sender, RoutedEventArgs e)
	{
		ThemedMessageDialog themedMessageDialog = new ThemedMessageDialog("CPU Stress Test Warning", "This stress test will place a sustained high load on your CPU.\n\nMake sure your cooling system is working properly before continuing.", "START", showCancelButton: true)
		{
			Owner = this
		};
		themedMessageDialog.ShowDialog();
		if (!themedMessageDialog.Confirmed)
		{
			return;
		}
		// The slider value is truncated to a core count, so 3.7 becomes 3.
		int cores = (int)CpuStressCoreSlider.Value;
		int durationSeconds = GetStressDurationSecondsFromPanel();
		cpuStressIsExtreme = false;
		stressStopwatch.Restart();
		StressTimerText.Text = "00:00:00";
		stressTimer.Start();
		cpuStressEngine.StartStandard(cores);
		// Cancels a previous run's pending delay. That earlier handler then returns through the
		// catch below without stopping the engine or showing a dialog.
		cpuStressDurationCts?.Cancel();
		cpuStressDurationCts?.Dispose();
		cpuStressDurationCts = new CancellationTokenSource();
		try
		{
			await Task.Delay(TimeSpan.FromSeconds(durationSeconds), cpuStressDurationCts.Token);
		}
		catch (TaskCanceledException)
		{
			// A cancelled wait ends this handler silently. Stopping the engine and timer is then
			// left to whatever cancelled it.
			return;
		}
		// If the engine was already stopped elsewhere during the wait, no result dialog is shown.
		if (cpuStressEngine.IsRunning)
		{
			cpuStressEngine.Stop();
			stressTimer.Stop();
			stressStopwatch.Stop();
			// Here the standard run passes isExtreme false, while the extreme handler passes
			// true at the same point.
			new CpuStressResultDialog(cancelledByUser: false, isExtreme: false, stressStopwatch.Elapsed)
			{
				Owner = this
			}.ShowDialog();
		}
	}

	/// <summary>
	/// Same sequence as the standard handler, but it calls StartExtreme and sets cpuStressIsExtreme
	/// to true.
	/// </summary>
	private async void CpuExtremeStressButton_Click(object sender, RoutedEventArgs e)
	{
		ThemedMessageDialog themedMessageDialog = new ThemedMessageDialog("CPU Extreme Stress Test Warning", "This stress test will place a sustained high load on your CPU.\n\nMake sure your cooling system is working properly before continuing.", "START", showCancelButton: true)
		{
			Owner = this
		};
		themedMessageDialog.ShowDialog();
		if (!themedMessageDialog.Confirmed)
		{
			return;
		}
		int cores = (int)CpuStressCoreSlider.Value;
		int durationSeconds = GetStressDurationSecondsFromPanel();
		cpuStressIsExtreme = true;
		stressStopwatch.Restart();
		StressTimerText.Text = "00:00:00";
		stressTimer.Start();
		cpuStressEngine.StartExtreme(cores);
		cpuStressDurationCts?.Cancel();
		cpuStressDurationCts?.Dispose();
		cpuStressDurationCts = new CancellationTokenSource();
		try
		{
			await Task.Delay(TimeSpan.FromSeconds(durationSeconds), cpuStressDurationCts.Token);
		}
		catch (TaskCanceledException)
		{
			return;
		}
		if (cpuStressEngine.IsRunning)
		{
			cpuStressEngine.Stop();
			stressTimer.Stop();
			stressStopwatch.Stop();
			new CpuStressResultDialog(cancelledByUser: false, isExtreme: true, stressStopwatch.Elapsed)
			{
				Owner = this
			}.ShowDialog();
		}
	}

	/// <summary>
	/// Per-user settings file under the local application data folder.
	/// </summary>
	private static string BoardFanStateFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroVio", "board_fan_control_state.json");
	/// <summary>
	/// Depth-first, pre-order walk that yields each parent before its sub-hardware, at any nesting
	/// depth.
	/// </summary>
	private static IEnumerable<IHardware> WalkFanHardware(IHardware hardware)
	{
		yield return hardware;
		foreach (IHardware subHardware in hardware.SubHardware)
		{
			foreach (IHardware item in WalkFanHardware(subHardware))
			{
				yield return item;
			}
		}
	}

	/// <summary>
	/// Flattens every top-level hardware item of computer, together with all of its descendants.
	/// </summary>
	private IEnumerable<IHardware> AllFanHardware()
	{
		foreach (IHardware hardware in computer.Hardware)
		{
			foreach (IHardware item in WalkFanHardware(hardware))
			{
				yield return item;
			}
		}
	}

	/// <summary>
	/// Classifies by lower-cased substring, and the check order decides ties. "CPU Pump" gives PUMP
	/// because pump is tested first, "CHA FAN 1" gives CASE FAN, and an unmatched name gives FAN.
	/// </summary>
	private static string BoardFanKind(string name)
	{
		string text = name.ToLowerInvariant();
		if (text.Contains("pump") || text.Contains("aio") || text.Contains("water") || text.Contains("wpump") || text.Contains("w_pump"))
		{
			return "PUMP";
		}
		if (text.Contains("cpu") || text.Contains("processor"))
		{
			return "CPU FAN";
		}
		if (text.Contains("case") || text.Contains("chassis") || text.Contains("cha fan") || text.Contains("system fan") || text.Contains("sys fan"))
		{
			return "CASE FAN";
		}
		return "FAN";
	}

	/// <summary>
	/// Pairs a control with an unused fan sensor in this order: exact name (case-insensitive), the
	/// only fan of the same kind, the same Index, the first fan of the same kind, and finally the
	/// only remaining fan. It returns null when none of these apply.
	/// </summary>
	private static ISensor? MatchFanSensor(ISensor control, List<ISensor> fans, HashSet<ISensor> used)
	{
		// Only fans not yet in used are considered. The caller adds each chosen fan to used so it
		// is not paired twice.
		List<ISensor> unusedFans = fans.Where((ISensor f) => !used.Contains(f)).ToList();
		if (unusedFans.Count == 0)
		{
			return null;
		}
		ISensor sameName = unusedFans.FirstOrDefault((ISensor f) => f.Name.Equals(control.Name, StringComparison.OrdinalIgnoreCase));
		if (sameName != null)
		{
			return sameName;
		}
		string kind = BoardFanKind(control.Name);
		List<ISensor> sameKind = unusedFans.Where((ISensor f) => BoardFanKind(f.Name) == kind).ToList();
		// A kind match is trusted only when it is unique. For example, controls and fans that all
		// classify as FAN fall through to Index matching.
		if (sameKind.Count == 1)
		{
			return sameKind[0];
		}
		ISensor sameIndex = unusedFans.FirstOrDefault((ISensor f) => f.Index == control.Index);
		ISensor result;
		if (sameIndex == null)
		{
			result = sameKind.FirstOrDefault();
			if (result == null)
			{
				// With no index or kind match, a fan is returned only when exactly one unused fan
				// is left, whatever its kind.
				if (unusedFans.Count != 1)
				{
					return null;
				}
				return unusedFans[0];
			}
		}
		else
		{
			result = sameIndex;
		}
		return result;
	}

	/// <summary>
	/// Reads the current value for a source key (case-insensitive). It returns null for unknown
	/// keys, NaN, zero or below, and values above 150 for CPU and GPU or above 110 for the
	/// motherboard. For example, a GPU reading of 0 gives null.
	/// </summary>
	private double? ReadBoardFanTemperature(string key)
	{
		if (key.Equals("CPU", StringComparison.OrdinalIgnoreCase))
		{
			double bestCpuTemperatureForGraph = GetBestCpuTemperatureForGraph();
			if (bestCpuTemperatureForGraph > 0.0 && bestCpuTemperatureForGraph <= 150.0 && !double.IsNaN(bestCpuTemperatureForGraph))
			{
				return bestCpuTemperatureForGraph;
			}
			return null;
		}
		if (key.Equals("GPU", StringComparison.OrdinalIgnoreCase))
		{
			double result = gpuCoreTempValue;
			if (!(result <= 0.0) && !(result > 150.0) && !double.IsNaN(result))
			{
				return result;
			}
			return null;
		}
		if (key.Equals("MB", StringComparison.OrdinalIgnoreCase))
		{
			float? boardTemp = FindBestMotherboardTemperatureSensor()?.Value;
			if (boardTemp.HasValue)
			{
				float valueOrDefault = boardTemp.GetValueOrDefault();
				if (valueOrDefault > 0f && valueOrDefault <= 110f && !float.IsNaN(valueOrDefault))
				{
					return valueOrDefault;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Includes a source only if it reads a valid value right now, in the order CPU, GPU,
	/// Motherboard. Each ReadValue delegate reads live again on every call.
	/// </summary>
	private List<BoardFanTemperatureSource> GetAvailableBoardFanTemperatureSources()
	{
		List<BoardFanTemperatureSource> result = new List<BoardFanTemperatureSource>();
		void addIfAvailable(string key, string label)
		{
			if (ReadBoardFanTemperature(key).HasValue)
			{
				result.Add(new BoardFanTemperatureSource { Key = key, Label = label, ReadValue = () => ReadBoardFanTemperature(key) });
			}
		}
		addIfAvailable("CPU", "CPU");
		addIfAvailable("GPU", "GPU");
		addIfAvailable("MB", "Motherboard");
		return result;
	}

	private void RefreshBoardFanTemperatureSources(BoardFanChannel ch)
	{
		if (ch.TemperatureSourceCombo == null)
		{
			return;
		}
		List<BoardFanTemperatureSource> availableBoardFanTemperatureSources = GetAvailableBoardFanTemperatureSources();
		// An empty or blank stored key defaults to the CPU source.
		string wanted = (string.IsNullOrWhiteSpace(ch.TemperatureSourceKey) ? "CPU" : ch.TemperatureSourceKey);
		// Rebinds the combo only when the key list differs in count or order. An unchanged list
		// keeps its items and current selection.
		if (ch.TemperatureSourceCombo.Items.Count != availableBoardFanTemperatureSources.Count || !ch.TemperatureSourceCombo.Items.Cast<BoardFanTemperatureSource>().Select((BoardFanTemperatureSource x) => x.Key).SequenceEqual(availableBoardFanTemperatureSources.Select((BoardFanTemperatureSource x) => x.Key), StringComparer.OrdinalIgnoreCase))
		{
			ch.TemperatureSourceCombo.ItemsSource = availableBoardFanTemperatureSources;
		}
		BoardFanTemperatureSource boardFanTemperatureSource = availableBoardFanTemperatureSources.FirstOrDefault((BoardFanTemperatureSource x) => x.Key.Equals(wanted, StringComparison.OrdinalIgnoreCase));
		if (boardFanTemperatureSource != null)
		{
			// Sets SelectedItem only when it differs from the wanted source, which avoids a
			// redundant selection change.
			if (!(ch.TemperatureSourceCombo.SelectedItem is BoardFanTemperatureSource selectedSource) || !selectedSource.Key.Equals(wanted, StringComparison.OrdinalIgnoreCase))
			{
				ch.TemperatureSourceCombo.SelectedItem = boardFanTemperatureSource;
			}
		}
		else if (ch.TemperatureSourceCombo.SelectedItem != null)
		{
			// When the wanted source is unavailable the combo shows nothing, but
			// ch.TemperatureSourceKey is kept. A later refresh reselects the source if it
			// reappears.
			ch.TemperatureSourceCombo.SelectedItem = null;
		}
	}

	private static string BoardFanStateKey(BoardFanChannel ch)
	{
		// Key is "hardwareId|controlId", so the same sensor on different hardware gets separate
		// saved state.
		return ch.Hardware.Identifier.ToString() + "|" + ch.Control.Identifier;
	}

	private void LoadBoardFanStates()
	{
		try
		{
			// A missing file gives an empty, case-insensitive store.
			if (!File.Exists(BoardFanStateFilePath))
			{
				_savedBoardFanStates = new Dictionary<string, BoardFanSavedState>(StringComparer.OrdinalIgnoreCase);
				return;
			}
			// JSON that deserializes to null also becomes an empty dictionary.
			Dictionary<string, BoardFanSavedState> dictionary = JsonSerializer.Deserialize<Dictionary<string, BoardFanSavedState>>(File.ReadAllText(BoardFanStateFilePath)) ?? new Dictionary<string, BoardFanSavedState>();
			// Copied into a new dictionary so lookups use an OrdinalIgnoreCase comparer instead of
			// the default case-sensitive one.
			_savedBoardFanStates = new Dictionary<string, BoardFanSavedState>(dictionary, StringComparer.OrdinalIgnoreCase);
		}
		catch
		{
			// Any read or parse failure resets the store to empty rather than failing the caller.
			_savedBoardFanStates = new Dictionary<string, BoardFanSavedState>(StringComparer.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// Does nothing while states are being loaded or before fan channels are initialized, so that
	/// loading does not write back partial state.
	/// </summary>
	private void SaveBoardFanStates()
	{
		if (_loadingBoardFanState || !_boardFansInitialized)
		{
			return;
		}
		try
		{
			foreach (BoardFanChannel boardFanChannel in _boardFanChannels)
			{
				// Curve wins over Auto, and neither checked means Manual. A null IsChecked counts
				// as false.
				string mode = (boardFanChannel.Curve.IsChecked.GetValueOrDefault() ? "Curve" : (boardFanChannel.Auto.IsChecked.GetValueOrDefault() ? "Auto" : "Manual"));
				// Overwrites the entry for each current channel. Entries for channels not present
				// now stay in the dictionary and are written back unchanged.
				_savedBoardFanStates[BoardFanStateKey(boardFanChannel)] = new BoardFanSavedState
				{
					Mode = mode,
					ManualSpeedPercent = Math.Clamp((int)Math.Round(boardFanChannel.Slider.Value), 0, 100),
					CurveSpeeds = boardFanChannel.Speeds.Select((int v) => Math.Clamp(v, 0, 100)).ToArray(),
					TemperatureSourceKey = boardFanChannel.TemperatureSourceKey
				};
			}
			// Creates the settings folder on first save, so the write below has a directory to go
			// into.
			string directoryName = Path.GetDirectoryName(BoardFanStateFilePath);
			if (!string.IsNullOrWhiteSpace(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			// Writes the whole dictionary as indented JSON. Any exception while building or
			// writing is caught and ignored, so saving never interrupts the UI.
			File.WriteAllText(BoardFanStateFilePath, JsonSerializer.Serialize(_savedBoardFanStates, new JsonSerializerOptions
			{
				WriteIndented = true
			}));
		}
		catch
		{
		}
	}
}
