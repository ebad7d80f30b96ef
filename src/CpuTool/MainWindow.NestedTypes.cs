/*
 * Nested helper types for the main window: plain holders for GPU readings, saved AMD clock,
 * voltage-frequency and board-fan settings, a per-disk binding of hardware to sensor keys and
 * counters, and per-channel fan widget state. One visitor walks the hardware tree and refreshes
 * every hardware node, including sub-hardware, while leaving sensors and parameters alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using LibreHardwareMonitor.Hardware;

namespace CpuTool;

public partial class MainWindow : Window
{
    private sealed partial class AmdGpuDetectionResult
    {
        public double? MemoryClock { get; init; }
        public double? CoreVoltage { get; init; }
        public double? FanRpm { get; init; }
        public double? FanPercent { get; init; }
    }

    /// <summary>
    /// VisitComputer hands the visitor to Traverse so the walk reaches the computer's hardware, and
    /// VisitHardware recurses into each sub-hardware item so nested devices are refreshed as well.
    /// </summary>
    private sealed class FullHardwareUpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);
        public void VisitHardware(IHardware hardware)
        {
            // The parent is updated before its sub-hardware is visited.
            hardware.Update();
            foreach (IHardware subHardware in hardware.SubHardware)
                subHardware.Accept(this);
        }
        /// <summary>
        /// Sensors and parameters need no action here, since this visit only refreshes hardware.
        /// </summary>
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }

    private sealed class StorageUiBinding
    {
        public int DiskNumber { get; init; }
        /// <summary>
        /// The null-forgiving default only silences nullability warnings, so Hardware has to be set
        /// in the initializer.
        /// </summary>
        public IHardware Hardware { get; init; } = null!;
        public string TemperatureKey { get; init; } = "";
        public string ReadSpeedKey { get; init; } = "";
        public string WriteSpeedKey { get; init; } = "";
        /// <summary>
        /// The counters have setters, unlike the init-only keys, so they can be attached after the
        /// binding is built; null means no counter is attached.
        /// </summary>
        public PerformanceCounter? ReadCounter { get; set; }
        public PerformanceCounter? WriteCounter { get; set; }
    }

    private sealed class AmdSavedClockProfile
    {
        public string GpuConfiguration { get; set; } = string.Empty;
        public int? CoreMaxMHz { get; set; }
        public int? MemoryMaxMHz { get; set; }
    }

    private sealed class SavedVfUiState
    {
        public string Gpu { get; set; } = string.Empty;
        public int[] Voltages { get; set; } = Array.Empty<int>();
        public int[] Frequencies { get; set; } = Array.Empty<int>();
    }

    private sealed class BoardFanSavedState
    {
        public string Mode { get; set; } = "Auto";
        public int ManualSpeedPercent { get; set; } = 100;
        public int[] CurveSpeeds { get; set; } = { 20, 30, 40, 55, 70, 85, 100 };
        public string TemperatureSourceKey { get; set; } = "CPU";
    }

    private sealed class BoardFanChannel
    {
        public IHardware Hardware = null!;
        public ISensor Fan = null!;
        public ISensor? Control;
        public ComboBox TemperatureSourceCombo = null!;
        public string TemperatureSourceKey = "CPU";
        /// <summary>
        /// Temps and Speeds each hold seven entries, so the same index lines up in both, for
        /// example 60 with 55.
        /// </summary>
        public int[] Temps = { 30, 40, 50, 60, 70, 80, 90 };
        public int[] Speeds = { 20, 30, 40, 55, 70, 85, 100 };
        public CheckBox Auto = null!, Curve = null!;
        public Slider Slider = null!;
        public TextBlock SpeedText = null!, RpmText = null!;
        public TextBlock? HeaderRpmText;
        public TextBlock HeaderModeText = null!;
        public TextBox ManualInput = null!;
        public Canvas Canvas = null!;
        public Polyline Line = null!;
        public readonly List<UIElement> GridElements = new();
        public readonly List<Ellipse> Points = new();
        public readonly List<TextBlock> Labels = new();
        /// <summary>
        /// The value -1 is outside every list index, so a channel starts with no item marked for
        /// dragging.
        /// </summary>
        public int DragIndex = -1;
    }

    private sealed class BoardFanTemperatureSource
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public Func<double?> ReadValue { get; init; } = null!;
        /// <summary>
        /// Returning Label makes a ComboBox that lists these objects show the label text.
        /// </summary>
        public override string ToString() => Label;
    }
}
