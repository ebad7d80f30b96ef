/*
 * Declares Cdecl P/Invoke entry points of a second native bridge DLL for voltage and clock
 * offsets, voltage boost and the voltage/frequency curve, plus the struct the curve is read into
 * and an architecture enum. Curve edits pass parallel arrays of point indices with, for each
 * index, the value the caller saw and the value it wants. ResetVfCurve and IsVfCurveModified reset
 * and check the curve without passing any data.
 */
using System.Runtime.InteropServices;

namespace CpuTool.Overclock.OC.Nvidia;

internal static class NvApiNative {
  private const string Library = "FenroVio.NVAPIBridge.dll";

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiInitialize();

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiTerminate();

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiGetVoltageOffsetRange(
      out int currentOffsetMillivolts,
      out int minimumOffsetMillivolts,
      out int maximumOffsetMillivolts);

  /// <summary>
  /// clockDomain is a raw uint, and nothing in this file names its values.
  /// </summary>
  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiGetClockOffsetRange(
      uint clockDomain,
      out int currentOffsetMHz,
      out int minimumOffsetMHz,
      out int maximumOffsetMHz);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiGetVoltageBoostPercent(out int currentPercent);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiSetVoltageBoostPercent(int percent);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiGetArchitectureId(out uint architectureId);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiIsVfCurveSupported(out uint isSupported);

  /// <summary>
  /// [Out] marshals the filled elements back into the caller's array. capacity should be the
  /// array's length, and pointCount reports how many entries were filled, so only the first
  /// pointCount entries hold data.
  /// </summary>
  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiGetVfCurve(
      [Out] NvApiVfPoint[] points,
      uint capacity,
      out uint pointCount);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiSetVfCurveVoltageOffset(int offsetMillivolts);

  /// <summary>
  /// Entry i of each array describes one edit, and count tells the native side how many entries to
  /// read, so every array needs at least count elements.
  /// </summary>
  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiSetVfCurveFrequencyTargets(
      [In] uint[] pointIndices,
      [In] int[] expectedFrequenciesMHz,
      [In] int[] targetFrequenciesMHz,
      uint count);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiSetVfCurvePoints(
      [In] uint[] pointIndices,
      [In] int[] originalVoltagesMillivolts,
      [In] int[] requestedVoltagesMillivolts,
      uint count);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiResetVfCurve();

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioNvApiIsVfCurveModified(out uint isModified);
}

/// <summary>
/// Sequential layout keeps the fields in declared order, and GetVfCurve writes into arrays of this
/// struct.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct NvApiVfPoint {
  public int FrequencyMHz;
  public int VoltageMillivolts;
  public int FrequencyOffsetMHz;
  public uint IsActive;

  // The kHz and microvolt forms below are views of the fields above, not fields of their own, so
  // the 16-byte layout stays as it is.
  public int VoltageMicrovolts {
    // Integer division drops the remainder. Setting 1,187,500 µV stores 1187 mV, which reads back
    // as 1,187,000.
    readonly get => VoltageMillivolts * 1000;
    set => VoltageMillivolts = value / 1000;
  }

  public uint FrequencyKHz {
    // Reading 2505 MHz gives 2,505,000 kHz. Setting 2,505,900 kHz stores 2505.
    readonly get => (uint)(FrequencyMHz * 1000);
    set => FrequencyMHz = (int)(value / 1000);
  }

  public int FrequencyOffsetKHz {
    // Division truncates toward zero, so setting -15,500 kHz stores -15 MHz.
    readonly get => FrequencyOffsetMHz * 1000;
    set => FrequencyOffsetMHz = value / 1000;
  }
}

/// <summary>
/// Members take implicit values from 0 (Unknown) upward. GetArchitectureId returns a raw uint, and
/// nothing shown maps it to this enum.
/// </summary>
internal enum NvidiaArchitecture {
  Unknown,
  Tesla,
  Fermi,
  Kepler,
  Maxwell,
  Pascal,
  Turing,
  Ampere,
  Ada,
  Blackwell,
  NextGeneration,
}
