/*
 * Declares the P/Invoke entry points of a native bridge DLL that reads and changes GPU tuning
 * state, plus an integer-range struct and a status enum. Every call uses Cdecl and returns an int
 * status, and readings come back through out parameters. Each range getter returns the current,
 * minimum and maximum values together, so a caller can check a value against the bounds before
 * passing it to the matching setter. CaptureInitialState and RestoreInitialState take no
 * arguments, so whatever they save is never handed back through this API.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CpuTool.Overclock.OC.Amd;

internal static class ADLXNative {
  /// <summary>
  /// DllImport resolves this name on the first call. If the DLL can't be found, that call throws
  /// DllNotFoundException instead of returning a status.
  /// </summary>
  private const string Library = "FenroVio.ADLXBridge.dll";

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxInitialize();

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxTerminate();

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetGpuCount(out uint gpuCount);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetGpuHotspotTemperature(out double temperatureC);

  /// <summary>
  /// CharSet.Ansi marshals the StringBuilder as a narrow-character buffer. The native side learns
  /// its size only from bufferSize, so bufferSize must not exceed the builder's Capacity.
  /// </summary>
  [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
  internal static extern int FenroVioAdlxGetFirstGpuName(StringBuilder nameBuffer, uint bufferSize);

  /// <summary>
  /// Each flag is a uint rather than a bool, so it crosses as a plain 32-bit value and bool
  /// marshalling rules don't apply.
  /// </summary>
  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetTuningCapabilities(
      out uint supportsCoreTuning,
      out uint supportsMemoryTuning,
      out uint supportsPowerTuning,
      out uint supportsFanTuning,
      out uint supportsVoltageTuning);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetCoreMaxFrequencyRange(
      out int currentFrequencyMHz,
      out int minimumFrequencyMHz,
      out int maximumFrequencyMHz);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxSetCoreMaxFrequency(int frequencyMHz);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetMemoryMaxFrequencyRange(
      out int currentFrequencyMHz,
      out int minimumFrequencyMHz,
      out int maximumFrequencyMHz);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxSetMemoryMaxFrequency(int frequencyMHz);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetPowerLimitRange(
      out int currentLimitPercent,
      out int minimumLimitPercent,
      out int maximumLimitPercent);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxSetPowerLimit(int limitPercent);

  /// <summary>
  /// The info includes a curve point count, but the only fan setter takes a single percentage.
  /// RestoreDefaultFanControl is the separate call that hands control back.
  /// </summary>
  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetFanTuningInfo(
      out uint curvePointCount,
      out int minimumSpeedPercent,
      out int maximumSpeedPercent);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxSetFanSpeedPercent(int speedPercent);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxRestoreDefaultFanControl();

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxCaptureInitialState();

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxRestoreInitialState();

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetVoltageRange(
      out int currentVoltageMillivolts,
      out int minimumVoltageMillivolts,
      out int maximumVoltageMillivolts);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetDefaultVoltage(out int defaultVoltageMillivolts);

  /// <summary>
  /// These outputs are named values rather than millivolts and include a voltageMode, so this
  /// signature does not state their unit.
  /// </summary>
  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetVoltageInfo(
      out int currentVoltageValue,
      out int minimumVoltageValue,
      out int maximumVoltageValue,
      out int defaultVoltageValue,
      out uint voltageMode);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetDefaultCoreFrequency(out int frequencyMHz);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxGetDefaultMemoryFrequency(out int frequencyMHz);

  [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
  internal static extern int FenroVioAdlxSetVoltage(int voltageMillivolts);
}

/// <summary>
/// None of the extern calls here take or return this struct. The range getters use three separate
/// out ints instead.
/// </summary>
internal struct AdlxIntRange {
  internal int MinValue;
  internal int MaxValue;
  internal int Step;
}

/// <summary>
/// Each member has an explicit value, so reordering members cannot renumber them. Ok is 0 and every
/// other member is nonzero.
/// </summary>
internal enum AdlxResult {
  Ok = 0,
  AlreadyEnabled = 1,
  AlreadyInitialized = 2,
  Fail = 3,
  InvalidArguments = 4,
  BadVersion = 5,
  UnknownInterface = 6,
  Terminated = 7,
  AdlInitializationError = 8,
  NotFound = 9,
  InvalidObject = 10,
  OrphanObjects = 11,
  NotSupported = 12,
  PendingOperation = 13,
  GpuInactive = 14,
  GpuInUse = 15,
  TimeoutOperation = 16,
  NotActive = 17,
  ResetNeeded = 18,
}
