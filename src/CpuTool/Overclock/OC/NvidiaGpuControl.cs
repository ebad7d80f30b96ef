/*
 * Reads and changes the first NVIDIA GPU's clock offsets, power limit, core voltage boost, V/F
 * curve and fan speeds, through NVML and a native NVAPI bridge DLL. Call Initialize first, which
 * starts NVML only, then DetectFirstGpu to obtain the device handle. Call TryGetFanCount before
 * any fan call, and DetectVfCurveSupport before TrySetVoltage. NVAPI starts lazily in the first
 * method that needs it. Successful offset, boost, V/F offset, power and TrySetFanSpeed writes are
 * recorded in an NvidiaVoltageState loaded at construction and saved after each change. Offset
 * reads prefer NVAPI and fall back to NVML, offset writes always use NVML, and Shutdown returns
 * fans to automatic and tears both libraries down.
 */
using CpuTool.Overclock.OC.Nvidia;
using CpuTool.Overclock.OC.Old;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CpuTool.Overclock.OC
{
 /// <summary>
 /// Holds a single NVML device handle, for index 0. The NVML-based methods check that the handle is
 /// nonzero before doing anything. The NVAPI-based methods don't check it.
 /// </summary>
 public sealed class NvidiaGpuControl :
 IDisposable
 {
  /// <summary>
  /// Returns details of the last V/F point whose written clock did not match.
  /// TrySetVfCurveVoltageOffset treats a return of 1 as meaning the outputs are filled, and reports
  /// them in kHz.
  /// </summary>
  [DllImport(
  "FenroVio.NVAPIBridge.dll",
  CallingConvention =
  CallingConvention.Cdecl)]
  private static extern int
  FenroVioNvApiGetLastVfMismatch(
  out int point,
  out int requestedKHz,
  out int actualKHz,
  out int previousKHz,
  out int differenceKHz);

  /// <summary>
  /// Reads several V/F control values without writing anything. It is used only by
  /// GetVfReadOnlyDiagnostics, which prints each out value exactly as returned.
  /// </summary>
  [DllImport(
  "FenroVio.NVAPIBridge.dll",
  CallingConvention =
  CallingConvention.Cdecl)]
  private static extern int
  FenroVioNvApiProbeVfReadOnly(
  out int maskCode,
  out int statusCode,
  out int controlCode,
  out int setInterfacePresent);

  /// <summary>
  /// Becomes true once DetectFirstGpu obtains a handle. Failed detection and Shutdown set the
  /// handle back to zero.
  /// </summary>
  public bool IsGpuDetected =>
  _deviceHandle != IntPtr.Zero;

  /// <summary>
  /// Set by TryCaptureInitialState and TryRestoreInitialState, and cleared by Shutdown.
  /// </summary>
  public bool IsInitialStateCaptured =>
  _initialStateCaptured;

  public bool SuppressExternalOverclockWarning =>
  _voltageState.SuppressExternalOverclockWarning;

  /// <summary>
  /// The Initial* values stay zero until TryCaptureInitialState succeeds, and Shutdown zeroes them
  /// again.
  /// </summary>
  public int InitialCoreOffsetMHz =>
  _initialCoreOffsetMHz;

  public int InitialMemoryOffsetMHz =>
  _initialMemoryOffsetMHz;

  public int InitialVoltageBoostPercent =>
  _initialVoltageBoostPercent;

  public uint InitialPowerLimitWatts =>
  _initialPowerLimitWatts;

  /// <summary>
  /// Cached by TryGetFanCount. Zero means the count has not been read, and the per-fan methods
  /// refuse to run while it is zero.
  /// </summary>
  public uint FanCount => _fanCount;

  public bool
  HasSavedManualFanControl =>
  _voltageState.ManualFanControlEnabled;

  /// <summary>
  /// Clamped on read, so a stored 130 reports as 100 and a stored -5 reports as 0.
  /// </summary>
  public int SavedFanSpeedPercent =>
  Math.Clamp(_voltageState.FanSpeedPercent, 0, 100);

  /// <summary>
  /// Covers this session only. HasSavedManualFanControl reflects the saved state instead.
  /// </summary>
  public bool
  IsManualFanControlEnabled =>
  _manualFanControlEnabled;
  internal nint DeviceHandle =>
  _deviceHandle;
  private const string NvmlLibrary =
  "nvml.dll";

  /// <summary>
  /// NVML functions return 0 on success. Every NVML call here compares its result against this and
  /// turns any other code into text through GetNvmlErrorText.
  /// </summary>
  private const int NvmlSuccess = 0;
  private const int GpuNameBufferSize = 256;
  /// <summary>
  /// NVML clock type selectors placed in NvmlClockOffset.Type: 0 selects graphics and 2 selects
  /// memory.
  /// </summary>
  private const int NvmlClockGraphics = 0;
  private const int NvmlClockMemory = 2;
  /// <summary>
  /// Clock domain values passed to the bridge's offset-range call: 0 selects graphics and 4 selects
  /// memory.
  /// </summary>
  private const uint NvApiClockGraphics = 0;
  private const uint NvApiClockMemory = 4;

  /// <summary>
  /// P/Invoke entry points into nvml.dll. A missing DLL or export only shows up when a method is
  /// first called, as DllNotFoundException or EntryPointNotFoundException, which is why callers
  /// catch those two types.
  /// </summary>
  private static class NvmlNative
  {
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlInit_v2();

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlShutdown();

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetCount_v2(
     out uint deviceCount);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetHandleByIndex_v2(
     uint index,
     out nint device);

   /// <summary>
   /// Fills the caller's StringBuilder up to length characters. DetectFirstGpu passes a buffer with
   /// capacity 256 and the same 256 as the length.
   /// </summary>
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl,
    CharSet = CharSet.Ansi)]
   internal static extern int
    nvmlDeviceGetName(
     nint device,
     StringBuilder name,
     int length);

   /// <summary>
   /// Returns a native pointer to an ANSI description of the code. GetNvmlErrorText converts it
   /// with Marshal.PtrToStringAnsi.
   /// </summary>
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern nint
    nvmlErrorString(int result);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl,
    CharSet = CharSet.Ansi)]
   internal static extern int
    nvmlSystemGetDriverVersion(
     StringBuilder version,
     int length);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl,
    CharSet = CharSet.Ansi)]
   internal static extern int
    nvmlSystemGetNVMLVersion(
     StringBuilder version,
     int length);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetTemperature(
     nint device,
     uint sensorType,
     out uint temperature);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetClockInfo(
     nint device,
     uint clockType,
     out uint clockMHz);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetFanSpeed(
     nint device,
     out uint speed);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetPowerUsage(
     nint device,
     out uint powerMilliwatts);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetPowerManagementLimit(
     nint device,
     out uint limitMilliwatts);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetPowerManagementDefaultLimit(
     nint device,
     out uint defaultLimitMilliwatts);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetPowerManagementLimitConstraints(
     nint device,
     out uint minimumLimitMilliwatts,
     out uint maximumLimitMilliwatts);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetPerformanceState(
     nint device,
     out uint performanceState);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl,
    CharSet = CharSet.Ansi)]
   internal static extern int
    nvmlDeviceGetVbiosVersion(
     nint device,
     StringBuilder version,
     uint length);

   /// <summary>
   /// Takes milliwatts. TrySetPowerLimit converts from watts before calling.
   /// </summary>
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceSetPowerManagementLimit(
     nint device,
     uint limitMilliwatts);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetNumFans(
     nint device,
     out uint numberOfFans);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetFanSpeed_v2(
     nint device,
     uint fan,
     out uint speed);

   /// <summary>
   /// The fan index must be below the count from nvmlDeviceGetNumFans; callers check it against
   /// _fanCount.
   /// </summary>
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceSetFanSpeed_v2(
     nint device,
     uint fan,
     uint speed);

   /// <summary>
   /// Returns the given fan to automatic speed control.
   /// </summary>
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceSetDefaultFanSpeed_v2(
     nint device,
     uint fan);
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetGpcClkMinMaxVfOffset(
     nint device,
     out int minOffset,
     out int maxOffset);
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetMemClkMinMaxVfOffset(
     nint device,
     out int minOffset,
     out int maxOffset);

   /// <summary>
   /// Both offset calls pass the struct by ref. Version, Type and PState are inputs, and the get
   /// call fills in the offset and its limits.
   /// </summary>
   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceGetClockOffsets(
     nint device,
     ref NvmlClockOffset info);

   [DllImport(
    NvmlLibrary,
    CallingConvention =
    CallingConvention.Cdecl)]
   internal static extern int
    nvmlDeviceSetClockOffsets(
     nint device,
     ref NvmlClockOffset info);
  }

  /// <summary>
  /// Passed by ref across P/Invoke, so the field order and sizes must match NVML's native struct
  /// exactly. Six 4-byte fields make it 24 bytes.
  /// </summary>
  [StructLayout(
  LayoutKind.Sequential)]
  private struct NvmlClockOffset
  {
   public uint Version;
   public int Type;
   public int PState;
   public int ClockOffsetMHz;
   public int MinClockOffsetMHz;
   public int MaxClockOffsetMHz;
  }

  /// <summary>
  /// NVML versioned-struct tag: the struct size sits in the low bits and version 1 is shifted to
  /// bit 24. With the 24-byte struct this gives 0x18 | 0x1000000 = 0x1000018.
  /// </summary>
  private static readonly uint
  NvmlClockOffsetVersion =
  (uint)
  (Marshal.SizeOf<NvmlClockOffset>() |
  1 << 24);

  /// <summary>
  /// Clock offsets are read and written for performance state 0 only.
  /// </summary>
  private const int NvmlPState0 =
  0;

  private uint _fanCount;

  private bool
  _manualFanControlEnabled;

  /// <summary>
  /// Only the NVML flag gates Shutdown. The NVAPI flag is set only after FenroVioNvApiInitialize
  /// returns 0, so a failed start is retried on the next NVAPI call.
  /// </summary>
  private bool _nvmlInitialized;
  private bool _nvApiInitialized;

  private nint _deviceHandle =
  IntPtr.Zero;

  /// <summary>
  /// Values last written by this class, or seeded from the saved state in DetectFirstGpu. They are
  /// never read back from the device.
  /// </summary>
  private int _lastFenrovioCoreOffsetMHz;
  private int _lastFenrovioMemoryOffsetMHz;
  private int _lastFenrovioVoltageBoostPercent;
  /// <summary>
  /// Tracked V/F voltage offset in millivolts. It is set only by this class's own writes, restores
  /// and resets, never read from the driver, so it stays zero after detection until an offset is
  /// applied or restored.
  /// </summary>
  private int _currentVfVoltageOffsetMillivolts;
  private int _initialVfVoltageOffsetMillivolts;

  internal int
  LastFenrovioCoreOffsetMHz =>
  _lastFenrovioCoreOffsetMHz;

  internal int
  LastFenrovioMemoryOffsetMHz =>
  _lastFenrovioMemoryOffsetMHz;

  internal int
  LastFenrovioVoltageBoostPercent =>
  _lastFenrovioVoltageBoostPercent;

  /// <summary>
  /// Loaded once, when the object is constructed. The setters change its fields and call Save after
  /// each change.
  /// </summary>
  private readonly NvidiaVoltageState
  _voltageState =
  NvidiaVoltageState.Load();

  internal int
  CurrentVfVoltageOffsetMillivolts =>
  _currentVfVoltageOffsetMillivolts;

  /// <summary>
  /// Both flags stay false until DetectVfCurveSupport runs. Until then, TrySetVoltage refuses any
  /// nonzero value on a non-legacy GPU.
  /// </summary>
  public bool SupportsVfCurveVoltageOffset
  {
   get;
   private set;
  }

  public bool
  SupportsVoltageBoost
  {
   get;
   private set;
  }

  private NvidiaArchitecture
  _architecture =
  NvidiaArchitecture.Unknown;

  private int
  _initialCoreOffsetMHz;
  private int
  _initialMemoryOffsetMHz;
  private uint
  _initialPowerLimitWatts;
  private int
  _initialVoltageBoostPercent;
  private bool
  _initialStateCaptured;
  private string _gpuName =
  string.Empty;

  public string GpuName =>
  _gpuName;

  internal NvidiaArchitecture
  Architecture =>
  _architecture;

  /// <summary>
  /// Starts NVML only. A second call after success returns true without starting NVML again. Each
  /// known exception type gets its own message prefix, and the final catch covers anything else.
  /// </summary>
  public bool Initialize(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_nvmlInitialized)
   {
    return true;
   }

   try
   {
    var result =
     NvmlNative.nvmlInit_v2();

    if (result == NvmlSuccess)
    {
     _nvmlInitialized = true;
     return true;
    }

    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }
   catch (DllNotFoundException ex)
   {
    errorMessage =
     "NVIDIA NVML is not available: " + ex.Message;

    return false;
   }
   catch (EntryPointNotFoundException ex)
   {
    errorMessage =
     "NVIDIA NVML is incompatible: " + ex.Message;

    return false;
   }
   catch (BadImageFormatException ex)
   {
    errorMessage =
     "NVIDIA NVML architecture mismatch: " + ex.Message;

    return false;
   }
   catch (Exception ex)
   {
    errorMessage =
     "NVIDIA initialization failed: " + ex.Message;

    return false;
   }
  }

  /// <summary>
  /// Starts NVAPI if needed, then asks the bridge for the current millivolt offset and its limits.
  /// All outputs stay zero on failure. TryGetVoltage uses this as its last fallback.
  /// </summary>
  public bool TryGetVoltageOffsetRange(
   out int currentOffsetMillivolts,
   out int minimumOffsetMillivolts,
   out int maximumOffsetMillivolts,
   out string errorMessage)
  {
   currentOffsetMillivolts = 0;
   minimumOffsetMillivolts = 0;
   maximumOffsetMillivolts = 0;
   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    var initializeResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initializeResult != 0)
    {
     errorMessage =
      $"Failed to initialize NVAPI. Code: {initializeResult}";

     return false;
    }

    _nvApiInitialized = true;
   }

   var getResult =
    NvApiNative
     .FenroVioNvApiGetVoltageOffsetRange(
      out currentOffsetMillivolts,
      out minimumOffsetMillivolts,
      out maximumOffsetMillivolts);

   if (getResult != 0)
   {
    errorMessage =
     $"NVIDIA voltage control is not available. NVAPI code: {getResult}";

    return false;
   }

   return true;
  }

  /// <summary>
  /// Turns an NVML code into text. Any failure here, including a missing nvmlErrorString export,
  /// produces a fixed message instead of throwing, so error paths can call it freely.
  /// </summary>
  private static string GetNvmlErrorText(int result)
  {
   try
   {
    var pointer =
     NvmlNative.nvmlErrorString(result);

    if (pointer == IntPtr.Zero)
    {
     return "No error description available.";
    }

    return Marshal.PtrToStringAnsi(pointer) ??
     "No error description available.";
   }
   catch
   {
    return "Failed to retrieve the NVML error description.";
   }
  }

  /// <summary>
  /// Uses device index 0 only, even when several GPUs are present. Initialize must have succeeded
  /// first.
  /// </summary>
  public bool DetectFirstGpu(
   out string gpuName,
   out string errorMessage)
  {
   gpuName = string.Empty;
   errorMessage = string.Empty;

   if (!_nvmlInitialized)
   {
    errorMessage =
     "NVML has not been initialized.";

    return false;
   }

   var result =
    NvmlNative.nvmlDeviceGetCount_v2(
     out uint deviceCount);

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   if (deviceCount == 0)
   {
    errorMessage =
     "No NVIDIA GPU was detected.";

    return false;
   }

   result =
    NvmlNative.nvmlDeviceGetHandleByIndex_v2(
     0,
     out _deviceHandle);

   // Resetting the handle keeps IsGpuDetected false after a partial failure, because the out call
   // may already have written a value.
   if (result != NvmlSuccess)
   {
    _deviceHandle = IntPtr.Zero;

    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   var name =
    new StringBuilder(
     GpuNameBufferSize);

   result =
    NvmlNative.nvmlDeviceGetName(
     _deviceHandle,
     name,
     GpuNameBufferSize);

   // A failure to read the name also discards the handle, so the handle and the name are either
   // both obtained or neither is.
   if (result != NvmlSuccess)
   {
    _deviceHandle = IntPtr.Zero;

    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   _gpuName = name.ToString();
   gpuName = _gpuName;

   // A failed architecture lookup does not fail detection. The method still returns true, but
   // errorMessage then carries the architecture error.
   if (!DetectArchitecture(
       out errorMessage))
   {
    _architecture =
     NvidiaArchitecture.Unknown;
   }

   // The V/F offset tracker starts at zero. The last-written clock and boost values are seeded
   // from the saved state, not read from the GPU.
   _currentVfVoltageOffsetMillivolts = 0;

   _lastFenrovioCoreOffsetMHz =
    _voltageState.CoreOffsetMHz;

   _lastFenrovioMemoryOffsetMHz =
    _voltageState.MemoryOffsetMHz;

   _lastFenrovioVoltageBoostPercent =
    _voltageState.VoltageBoostPercent;

   return true;
  }

  /// <summary>
  /// Ties the saved overclock values to a configuration string and returns whether they may be
  /// reapplied. Empty saved string and no saved values: store the current string and return true.
  /// Empty saved string with values: clear them, store, return false. Different string (ordinal,
  /// case-sensitive): clear, store, return false. Same string: return true without saving.
  /// </summary>
  public bool
  ValidateSavedOverclockStateForGpuConfiguration(
   string currentGpuConfiguration)
  {
   // Null is treated as empty, so it never matches a non-empty saved configuration.
   if (currentGpuConfiguration is null)
   {
    currentGpuConfiguration = string.Empty;
   }

   // Fan settings and the warning flag do not count as saved overclock state here.
   bool hasSavedState =
    _voltageState.CoreOffsetMHz != 0 ||
    _voltageState.MemoryOffsetMHz != 0 ||
    _voltageState.VoltageBoostPercent != 0 ||
    _voltageState.VfVoltageOffsetMillivolts != 0 ||
    _voltageState.PowerLimitWatts != 0;

   var savedGpuConfiguration =
    _voltageState.GpuConfiguration ??
    string.Empty;

   if (string.IsNullOrWhiteSpace(
       savedGpuConfiguration))
   {
    if (hasSavedState)
    {
     ClearSavedOverclockState();
    }

    _voltageState.GpuConfiguration =
     currentGpuConfiguration;

    _voltageState.Save();

    return !hasSavedState;
   }

   if (!string.Equals(
     savedGpuConfiguration,
     currentGpuConfiguration,
     StringComparison.Ordinal))
   {
    ClearSavedOverclockState();

    _voltageState.GpuConfiguration =
     currentGpuConfiguration;

    _voltageState.Save();

    return false;
   }

   return true;
  }

  public void SetSavedGpuConfiguration(
   string currentGpuConfiguration)
  {
   // Stores the string as given, with null stored as empty. Saved offsets and limits are left
   // untouched.
   _voltageState.GpuConfiguration =
    currentGpuConfiguration ??
    string.Empty;

   _voltageState.Save();
  }

  /// <summary>
  /// Zeroes the tracked last-written values and the saved offsets, boost, V/F offset and power
  /// limit, then saves. Fan settings, the GPU configuration and the warning flag are kept. The GPU
  /// itself is not changed.
  /// </summary>
  public void ClearSavedOverclockState()
  {
   _lastFenrovioCoreOffsetMHz = 0;
   _lastFenrovioMemoryOffsetMHz = 0;
   _lastFenrovioVoltageBoostPercent = 0;
   _currentVfVoltageOffsetMillivolts = 0;

   _voltageState.CoreOffsetMHz = 0;
   _voltageState.MemoryOffsetMHz = 0;
   _voltageState.VoltageBoostPercent = 0;
   _voltageState.VfVoltageOffsetMillivolts = 0;
   _voltageState.PowerLimitWatts = 0;

   _voltageState.Save();
  }

  /// <summary>
  /// Reapplies the saved core and memory offsets, skipping any that are zero. Memory is still tried
  /// when core fails, and the errors are joined as "Core: …; Memory: …". Each successful set saves
  /// the state again.
  /// </summary>
  public bool
  TryRestoreSavedClockOffsets(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   int savedCoreOffsetMHz =
    _voltageState.CoreOffsetMHz;

   int savedMemoryOffsetMHz =
    _voltageState.MemoryOffsetMHz;

   bool success = true;

   if (savedCoreOffsetMHz != 0)
   {
    if (!TrySetCoreOffset(
      savedCoreOffsetMHz,
      out string coreError))
    {
     errorMessage =
      "Core: " + coreError;

     success = false;
    }
   }

   if (savedMemoryOffsetMHz != 0)
   {
    if (!TrySetMemoryOffset(
      savedMemoryOffsetMHz,
      out string memoryError))
    {
     errorMessage +=
      (errorMessage.Length > 0
       ? "; "
       : "") +
      "Memory: " + memoryError;

     success = false;
    }
   }

   return success;
  }

  /// <summary>
  /// Reads the GPU's current core offset, memory offset and voltage boost, and stores each as both
  /// the last-written and the saved value. Any read that fails leaves its fields unchanged. The V/F
  /// offset comes from the tracked field rather than a read, and Save runs once at the end.
  /// </summary>
  public void
  AcceptCurrentSettingsAsFenrovioState()
  {
   if (TryGetCoreOffsetRange(
     out int coreOffset,
     out _,
     out _,
     out _))
   {
    _lastFenrovioCoreOffsetMHz =
     coreOffset;

    _voltageState.CoreOffsetMHz =
     coreOffset;
   }

   if (TryGetMemoryOffsetRange(
     out int memoryOffset,
     out _,
     out _,
     out _))
   {
    _lastFenrovioMemoryOffsetMHz =
     memoryOffset;

    _voltageState.MemoryOffsetMHz =
     memoryOffset;
   }

   if (TryGetVoltageBoostPercent(
     out int boost,
     out _))
   {
    _lastFenrovioVoltageBoostPercent =
     boost;

    _voltageState.VoltageBoostPercent =
     boost;
   }

   _voltageState
    .VfVoltageOffsetMillivolts =
    _currentVfVoltageOffsetMillivolts;

   _voltageState.Save();
  }

  /// <summary>
  /// Returns false instead of throwing when the bridge DLL or export is missing, so the range
  /// getters can fall back to NVML. Other exception types propagate.
  /// </summary>
  private bool
  TryGetNvApiClockOffsetRange(
   uint clockDomain,
   out int currentOffsetMHz,
   out int minOffsetMHz,
   out int maxOffsetMHz)
  {
   currentOffsetMHz = 0;
   minOffsetMHz = 0;
   maxOffsetMHz = 0;

   try
   {
    if (!_nvApiInitialized)
    {
     var initializeResult =
      NvApiNative
       .FenroVioNvApiInitialize();

     if (initializeResult != 0)
     {
      return false;
     }

     _nvApiInitialized = true;
    }

    return NvApiNative
      .FenroVioNvApiGetClockOffsetRange(
       clockDomain,
       out currentOffsetMHz,
       out minOffsetMHz,
       out maxOffsetMHz) == 0;
   }
   catch (
    DllNotFoundException)
   {
    return false;
   }
   catch (
    EntryPointNotFoundException)
   {
    return false;
   }
  }

  /// <summary>
  /// Tries NVAPI first and queries NVML at P-state 0 only when that fails. An NVAPI failure leaves
  /// no message, so errorMessage always describes the NVML path.
  /// </summary>
  public bool TryGetCoreOffsetRange(
   out int currentOffsetMHz,
   out int minOffsetMHz,
   out int maxOffsetMHz,
   out string errorMessage)
  {
   currentOffsetMHz = 0;
   minOffsetMHz = 0;
   maxOffsetMHz = 0;
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "No NVIDIA GPU was detected.";

    return false;
   }

   if (TryGetNvApiClockOffsetRange(
     NvApiClockGraphics,
     out currentOffsetMHz,
     out minOffsetMHz,
     out maxOffsetMHz))
   {
    return true;
   }

   // Version, Type and PState are the inputs; NVML fills in the current offset and its limits.
   var info =
    new NvmlClockOffset
    {
     Version =
      NvmlClockOffsetVersion,
     Type = NvmlClockGraphics,
     PState = NvmlPState0
    };

   int result;

   try
   {
    result =
     NvmlNative.nvmlDeviceGetClockOffsets(
      _deviceHandle,
      ref info);
   }
   catch (EntryPointNotFoundException)
   {
    errorMessage =
     "Core clock offset control is not supported by this NVIDIA driver/NVML version.";

    return false;
   }
   catch (DllNotFoundException)
   {
    errorMessage =
     "NVIDIA NVML library is not available.";

    return false;
   }

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   currentOffsetMHz =
    info.ClockOffsetMHz;

   minOffsetMHz =
    info.MinClockOffsetMHz;

   maxOffsetMHz =
    info.MaxClockOffsetMHz;

   return true;
  }

  /// <summary>
  /// Sends parallel arrays to the bridge: for each i, point pointIndices[i] is expected at
  /// expectedMHz[i] and is set to targetMHz[i]. All three arrays must be non-null, non-empty and
  /// the same length. Unlike the other NVAPI methods it does not start NVAPI itself;
  /// TryApplyVfCurveRequest reads the curve first, which does.
  /// </summary>
  public bool
  TrySetVfCurveFrequencyTargets(
   uint[] pointIndices,
   int[] expectedMHz,
   int[] targetMHz,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (pointIndices == null ||
    expectedMHz == null ||
    targetMHz == null ||
    pointIndices.Length == 0 ||
    pointIndices.Length !=
    expectedMHz.Length ||
    pointIndices.Length !=
    targetMHz.Length)
   {
    errorMessage =
     "Invalid V/F frequency point data.";

    return false;
   }

   try
   {
    int result =
    NvApiNative.
     FenroVioNvApiSetVfCurveFrequencyTargets(
      pointIndices,
      expectedMHz,
      targetMHz,
      (uint)pointIndices.Length);

    if (result == 0)
    {
     return true;
    }

    errorMessage =
     $"V/F frequency write failed. NVAPI code: {result}";

    return false;
   }
   catch (EntryPointNotFoundException)
   {
    errorMessage =
     "The NVAPI bridge DLL needs to be rebuilt with the V/F Apply export.";

    return false;
   }
   catch (Exception ex)
   {
    errorMessage = ex.Message;
    return false;
   }
  }

  /// <summary>
  /// Writes the request through TrySetVfCurveFrequencyTargets, sending only the points whose clock
  /// differs from the current curve, each with its current clock as the expected value. The curve
  /// is then read back, and each point counts as applied when it is within 2 MHz of its target.
  /// Clocks are effective ones, base plus offset, as the editor shows them.
  /// </summary>
  public bool TryApplyVfCurveRequest(
   NvApiVfCurveApplyRequest request,
   out NvApiVfApplyResult result,
   out string failureReason)
  {
   result = new NvApiVfApplyResult();

   // A validation failure returns before NVAPI is touched, leaving result with no entries.
   if (!request.TryValidate(
     out failureReason))
   {
    return false;
   }

   // Example: a point at 1700 MHz with a +105 MHz offset compares as 1805 MHz.
   static int EffectiveMHz(NvApiVfPoint point) =>
    point.FrequencyMHz + point.FrequencyOffsetMHz;

   try
   {
    if (!TryGetVfCurve(
      out NvApiVfPoint[] current,
      out failureReason))
    {
     return false;
    }

    // Sorting by raw index gives result.Entries the same ascending order, with one entry per lock.
    var locks =
     request.Locks
      .OrderBy(entry => entry.Key)
      .ToArray();

    // Any lock index at or past the curve length aborts before anything is written. For example,
    // with a 127-point curve, index 127 is reported in MissingRawIndices as "127".
    var missing =
     locks
      .Where(entry => entry.Key >= current.Length)
      .Select(entry => entry.Key)
      .ToArray();

    if (missing.Length > 0)
    {
     result.MissingRawIndices =
      string.Join(",", missing);

     failureReason =
      "The driver curve does not hold every requested V/F point.";

     return false;
    }

    // Points that already match are left out of the write. When none changed, the write is skipped
    // and counts as written.
    var changed =
     locks
      .Where(entry =>
       EffectiveMHz(entry.Value.Target) !=
       EffectiveMHz(current[entry.Key]))
      .ToArray();

    bool written =
     changed.Length == 0 ||
     TrySetVfCurveFrequencyTargets(
      changed.Select(entry => (uint)entry.Key).ToArray(),
      changed.Select(entry => EffectiveMHz(current[entry.Key])).ToArray(),
      changed.Select(entry => EffectiveMHz(entry.Value.Target)).ToArray(),
      out failureReason);

    // A failed read-back leaves every point without a status, so none counts as refused.
    bool readBack =
     TryGetVfCurve(
      out NvApiVfPoint[] after,
      out string readError);

    // Statuses are recorded even when the write failed, so the caller sees the read-back state.
    // For a target of 1800 MHz, a read-back of 1802 counts as applied and 1803 does not.
    foreach (var entry in locks)
    {
     bool sawStatus =
      readBack &&
      entry.Key < after.Length;

     result.Entries.Add(
      new NvApiVfApplyEntry(
       sawStatus &&
       Math.Abs(
        EffectiveMHz(after[entry.Key]) -
        EffectiveMHz(entry.Value.Target)) <= 2,
       sawStatus));
    }

    // Failures are reported in this order: the write error (failureReason from
    // TrySetVfCurveFrequencyTargets), then a read-back error, then any points that did not reach
    // their target.
    if (!written)
    {
     return false;
    }

    if (!readBack)
    {
     failureReason =
      "The V/F curve could not be read back: " + readError;

     return false;
    }

    int notApplied =
     result.Entries.Count(entry => !entry.Applied);

    if (notApplied > 0)
    {
     failureReason =
      $"{notApplied} V/F points did not reach their targets.";

     return false;
    }

    return true;
   }
   catch (Exception ex)
   {
    failureReason = ex.Message;
    return false;
   }
  }

  /// <summary>
  /// Holds the last successfully read curve. A failed read keeps the previous array.
  /// </summary>
  public NvApiVfPoint[] LastVfCurve { get; private set; } = [];

  /// <summary>
  /// Reads in two calls: first with a null buffer and zero capacity to learn the count, then into
  /// an array of that size. If fewer points come back, the array is shrunk; for example, 127
  /// allocated and 120 returned leaves 120.
  /// </summary>
  public bool TryGetVfCurve(
   out NvApiVfPoint[] points,
   out string errorMessage)
  {
   points = Array.Empty<
    NvApiVfPoint>();

   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    var initResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initResult != 0)
    {
     errorMessage =
      $"Failed to initialize NVAPI. Code: {initResult}";

     return false;
    }

    _nvApiInitialized = true;
   }

   var countResult =
    NvApiNative.FenroVioNvApiGetVfCurve(
     null,
     0,
     out uint pointCount);

   if (countResult != 0)
   {
    errorMessage =
     $"Failed to read the VF point count. NVAPI code: {countResult}";

    return false;
   }

   if (pointCount == 0)
   {
    errorMessage =
     "The driver did not return any VF curve points.";

    return false;
   }

   points =
    new NvApiVfPoint[(int)pointCount];

   var readResult =
    NvApiNative.FenroVioNvApiGetVfCurve(
     points,
     pointCount,
     out uint returned);

   if (readResult != 0)
   {
    points = Array.Empty<
     NvApiVfPoint>();

    errorMessage =
     $"Failed to read the VF curve. NVAPI code: {readResult}";

    return false;
   }

   if (returned < points.Length)
   {
    Array.Resize(
     ref points,
     (int)returned);
   }

   LastVfCurve = points;

   return true;
  }
  /// <summary>
  /// NVAPI is started before the 0–200 range check, so an out-of-range value can still cause
  /// initialization. On success the value is recorded as last-written and saved.
  /// </summary>
  public bool TrySetVoltageBoostPercent(
   int percent,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    var initializeResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initializeResult != 0)
    {
     errorMessage =
      $"Failed to initialize NVAPI. Code: {initializeResult}";

     return false;
    }

    _nvApiInitialized = true;
   }

   if (percent < 0 || percent > 200)
   {
    errorMessage =
     "Core Voltage must be within the range 0–200%.";

    return false;
   }

   var result =
    NvApiNative.
     FenroVioNvApiSetVoltageBoostPercent(
      percent);

   if (result != 0)
   {
    errorMessage =
     $"Failed to set Core Voltage. NVAPI code: {result}";

    return false;
   }

   _lastFenrovioVoltageBoostPercent =
    percent;

   _voltageState.VoltageBoostPercent =
    percent;

   _voltageState.Save();

   return true;
  }

  /// <summary>
  /// Reads the boost without changing it. DetectVfCurveSupport uses its success as the test for
  /// boost support.
  /// </summary>
  public bool TryGetVoltageBoostPercent(
   out int currentPercent,
   out string errorMessage)
  {
   currentPercent = 0;
   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    int initializeResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initializeResult != 0)
    {
     errorMessage =
      $"Failed to initialize NVAPI. Code: {initializeResult}";

     return false;
    }

    _nvApiInitialized = true;
   }

   int result =
    NvApiNative.
     FenroVioNvApiGetVoltageBoostPercent(
      out currentPercent);

   if (result != 0)
   {
    errorMessage =
     $"GetControl returned NVAPI code: {result}";

    return false;
   }

   return true;
  }
  /// <summary>
  /// Same flow as TryGetCoreOffsetRange for the memory domain: NVAPI domain 4 first, then the NVML
  /// memory clock at P0.
  /// </summary>
  public bool TryGetMemoryOffsetRange(
   out int currentOffsetMHz,
   out int minOffsetMHz,
   out int maxOffsetMHz,
   out string errorMessage)
  {
   currentOffsetMHz = 0;
   minOffsetMHz = 0;
   maxOffsetMHz = 0;
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (TryGetNvApiClockOffsetRange(
     NvApiClockMemory,
     out currentOffsetMHz,
     out minOffsetMHz,
     out maxOffsetMHz))
   {
    return true;
   }

   var info =
    new NvmlClockOffset
    {
     Version =
      NvmlClockOffsetVersion,
     Type = NvmlClockMemory,
     PState = NvmlPState0
    };

   int result;

   try
   {
    result =
     NvmlNative.nvmlDeviceGetClockOffsets(
      _deviceHandle,
      ref info);
   }
   catch (EntryPointNotFoundException)
   {
    errorMessage =
     "Memory clock offset control is not supported by this NVIDIA driver/NVML version.";

    return false;
   }
   catch (DllNotFoundException)
   {
    errorMessage =
     "NVIDIA NVML library is not available.";

    return false;
   }

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   currentOffsetMHz =
    info.ClockOffsetMHz;

   minOffsetMHz =
    info.MinClockOffsetMHz;

   maxOffsetMHz =
    info.MaxClockOffsetMHz;

   return true;
  }

  /// <summary>
  /// Must run before TrySetVoltage can change anything, because it sets both support flags. V/F
  /// support needs the bridge call to return 0 and report a nonzero flag. That call is made without
  /// starting NVAPI here. Boost support goes through TryGetVoltageBoostPercent, which does start
  /// NVAPI.
  /// </summary>
  public void DetectVfCurveSupport()
  {
   SupportsVfCurveVoltageOffset = false;

   if (NvApiNative
     .FenroVioNvApiIsVfCurveSupported(
      out uint isSupported) == 0 &&
     isSupported != 0)
   {
    SupportsVfCurveVoltageOffset =
     true;
   }

   SupportsVoltageBoost =
    TryGetVoltageBoostPercent(
     out _,
     out _);
  }

  /// <summary>
  /// The range may come from NVAPI, but the write always goes through NVML at P0. Example: with a
  /// range of -200..+300, a request for 350 is refused before any write.
  /// </summary>
  public bool TrySetCoreOffset(
   int offsetMHz,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (!TryGetCoreOffsetRange(
     out _,
     out int minOffsetMHz,
     out int maxOffsetMHz,
     out errorMessage))
   {
    return false;
   }

   if (offsetMHz < minOffsetMHz ||
    offsetMHz > maxOffsetMHz)
   {
    errorMessage =
     $"Core Offset must be within the range {minOffsetMHz}–{maxOffsetMHz} MHz.";

    return false;
   }

   var info =
    new NvmlClockOffset
    {
     Version =
      NvmlClockOffsetVersion,
     Type = NvmlClockGraphics,
     PState = NvmlPState0,
     ClockOffsetMHz = offsetMHz
    };

   int result;

   try
   {
    result =
     NvmlNative.nvmlDeviceSetClockOffsets(
      _deviceHandle,
      ref info);
   }
   catch (EntryPointNotFoundException)
   {
    errorMessage =
     "Core clock offset control is not supported by this NVIDIA driver/NVML version.";

    return false;
   }
   catch (DllNotFoundException)
   {
    errorMessage =
     "NVIDIA NVML library is not available.";

    return false;
   }

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   // Only a successful write is recorded and saved.
   _lastFenrovioCoreOffsetMHz =
    offsetMHz;

   _voltageState.CoreOffsetMHz =
    offsetMHz;

   _voltageState.Save();

   return true;
  }

  /// <summary>
  /// Same flow as TrySetCoreOffset, for the memory clock.
  /// </summary>
  public bool TrySetMemoryOffset(
   int offsetMHz,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (!TryGetMemoryOffsetRange(
     out _,
     out int minOffsetMHz,
     out int maxOffsetMHz,
     out errorMessage))
   {
    return false;
   }

   if (offsetMHz < minOffsetMHz ||
    offsetMHz > maxOffsetMHz)
   {
    errorMessage =
     $"Memory Offset must be within the range {minOffsetMHz}–{maxOffsetMHz} MHz.";

    return false;
   }

   var info =
    new NvmlClockOffset
    {
     Version =
      NvmlClockOffsetVersion,
     Type = NvmlClockMemory,
     PState = NvmlPState0,
     ClockOffsetMHz = offsetMHz
    };

   int result;

   try
   {
    result =
     NvmlNative.nvmlDeviceSetClockOffsets(
      _deviceHandle,
      ref info);
   }
   catch (EntryPointNotFoundException)
   {
    errorMessage =
     "Memory clock offset control is not supported by this NVIDIA driver/NVML version.";

    return false;
   }
   catch (DllNotFoundException)
   {
    errorMessage =
     "NVIDIA NVML library is not available.";

    return false;
   }

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   _lastFenrovioMemoryOffsetMHz =
    offsetMHz;

   _voltageState.MemoryOffsetMHz =
    offsetMHz;

   _voltageState.Save();

   return true;
  }

  /// <summary>
  /// NVML reports milliwatts, and integer division truncates, so 250500 mW reads as 250 W. Fails if
  /// either the current limit or its constraints cannot be read.
  /// </summary>
  public bool TryGetPowerLimit(
   out uint currentLimitWatts,
   out uint minLimitWatts,
   out uint maxLimitWatts,
   out string errorMessage)
  {
   currentLimitWatts = 0;
   minLimitWatts = 0;
   maxLimitWatts = 0;
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   int result =
    NvmlNative.
     nvmlDeviceGetPowerManagementLimit(
      _deviceHandle,
      out uint currentMilliwatts);

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   result =
    NvmlNative.
     nvmlDeviceGetPowerManagementLimitConstraints(
      _deviceHandle,
      out uint minimumMilliwatts,
      out uint maximumMilliwatts);

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   currentLimitWatts =
    currentMilliwatts / 1000;

   minLimitWatts =
    minimumMilliwatts / 1000;

   maxLimitWatts =
    maximumMilliwatts / 1000;

   return true;
  }

  /// <summary>
  /// The default limit is truncated to whole watts the same way as in TryGetPowerLimit.
  /// </summary>
  public bool
  TryGetDefaultPowerLimit(
   out uint defaultLimitWatts,
   out string errorMessage)
  {
   defaultLimitWatts = 0;
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   var result =
    NvmlNative
     .nvmlDeviceGetPowerManagementDefaultLimit(
      _deviceHandle,
      out uint defaultMilliwatts);

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   defaultLimitWatts =
    defaultMilliwatts / 1000;

   return true;
  }

  /// <summary>
  /// Returns the raw architecture id from the bridge. DetectArchitecture maps it to an
  /// NvidiaArchitecture value.
  /// </summary>
  public bool TryGetArchitectureId(
   out uint architectureId,
   out string errorMessage)
  {
   architectureId = 0;
   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    var initializeResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initializeResult != 0)
    {
     errorMessage =
      $"Failed to initialize NVAPI. Code: {initializeResult}";

     return false;
    }

    _nvApiInitialized = true;
   }

   var result =
    NvApiNative
     .FenroVioNvApiGetArchitectureId(
      out architectureId);

   if (result != 0)
   {
    errorMessage =
     $"Failed to read the GPU architecture. NVAPI code: {result}";

    return false;
   }

   return true;
  }
  /// <summary>
  /// The same check DetectVfCurveSupport makes, but this one starts NVAPI first and reports errors.
  /// </summary>
  public bool TryIsVfCurveSupported(
   out bool isSupported,
   out string errorMessage)
  {
   isSupported = false;
   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    var initializeResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initializeResult != 0)
    {
     errorMessage =
      $"Failed to initialize NVAPI. Code: {initializeResult}";

     return false;
    }

    _nvApiInitialized = true;
   }

   var result =
    NvApiNative
     .FenroVioNvApiIsVfCurveSupported(
      out uint supportedAsUInt);

   if (result != 0)
   {
    errorMessage =
     $"Failed to check VF curve support. NVAPI code: {result}";

    return false;
   }

   isSupported = supportedAsUInt != 0;

   return true;
  }
  /// <summary>
  /// Resets the curve through the bridge. Neither the saved state nor any tracked field is changed.
  /// </summary>
  public bool TryResetVfCurve(
 out string errorMessage)
  {
   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    var initializeResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initializeResult != 0)
    {
     errorMessage =
      $"NVAPI initialization failed: {initializeResult}";

     return false;
    }

    _nvApiInitialized = true;
   }

   var result =
    NvApiNative.FenroVioNvApiResetVfCurve();

   if (result != 0)
   {
    errorMessage =
     $"V/F reset failed (NVAPI {result}).";

    return false;
   }

   return true;
  }
  /// <summary>
  /// Reports whether the bridge sees a modified curve; a nonzero flag means modified.
  /// </summary>
  public bool TryIsVfCurveModified(
 out bool isModified,
 out string errorMessage)
  {
   isModified = false;
   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    var initializeResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initializeResult != 0)
    {
     errorMessage =
      $"Failed to initialize NVAPI. Code: {initializeResult}";

     return false;
    }

    _nvApiInitialized = true;
   }

   var result =
    NvApiNative
     .FenroVioNvApiIsVfCurveModified(
      out uint modifiedAsUInt);

   if (result != 0)
   {
    errorMessage =
     $"Failed to check whether the VF curve is modified. NVAPI code: {result}";

    return false;
   }

   isModified = modifiedAsUInt != 0;

   return true;
  }

  /// <summary>
  /// Checks the watts against the truncated NVML limits, then multiplies by 1000, so 300 W is sent
  /// as 300000 mW. The watts are saved on success.
  /// </summary>
  public bool TrySetPowerLimit(
   uint limitWatts,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (!TryGetPowerLimit(
     out _,
     out uint minLimitWatts,
     out uint maxLimitWatts,
     out errorMessage))
   {
    return false;
   }

   if (limitWatts < minLimitWatts ||
    limitWatts > maxLimitWatts)
   {
    errorMessage =
     $"Power Limit must be within the range {minLimitWatts}–{maxLimitWatts} W.";

    return false;
   }

   uint limitMilliwatts =
    limitWatts * 1000;

   int result =
    NvmlNative.
     nvmlDeviceSetPowerManagementLimit(
      _deviceHandle,
      limitMilliwatts);

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   _voltageState.PowerLimitWatts =
    limitWatts;

   _voltageState.Save();

   return true;
  }
  /// <summary>
  /// Stops at the first failure, so a core failure leaves memory untouched. Each zero write is also
  /// saved as the new offset.
  /// </summary>
  public bool TryResetOffsets(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (!TrySetCoreOffset(
     0,
     out errorMessage))
   {
    return false;
   }

   return TrySetMemoryOffset(
    0,
    out errorMessage);
  }
  /// <summary>
  /// Must succeed before the per-fan methods can run, since they refuse while _fanCount is zero.
  /// The count is cached only on success.
  /// </summary>
  public bool TryGetFanCount(
   out uint fanCount,
   out string errorMessage)
  {
   fanCount = 0;
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   int result;

   try
   {
    result =
     NvmlNative.nvmlDeviceGetNumFans(
      _deviceHandle,
      out fanCount);
   }
   catch (EntryPointNotFoundException)
   {
    fanCount = 0;
    errorMessage =
     "Fan count is not supported by this NVIDIA driver/NVML version.";

    return false;
   }
   catch (DllNotFoundException)
   {
    fanCount = 0;
    errorMessage =
     "NVIDIA NVML library is not available.";

    return false;
   }

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   _fanCount = fanCount;

   return true;
  }

  public bool TryGetFanSpeed(
   uint fanIndex,
   out uint fanSpeedPercent,
   out string errorMessage)
  {
   fanSpeedPercent = 0;
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (_fanCount == 0)
   {
    errorMessage =
     "The fan count has not been read.";

    return false;
   }

   if (fanIndex >= _fanCount)
   {
    errorMessage =
     $"Invalid fan index: {fanIndex}.";

    return false;
   }

   int result;

   try
   {
    result =
     NvmlNative.
      nvmlDeviceGetFanSpeed_v2(
       _deviceHandle,
       fanIndex,
       out fanSpeedPercent);
   }
   catch (EntryPointNotFoundException)
   {
    fanSpeedPercent = 0;
    errorMessage =
     "Fan speed reading is not supported by this NVIDIA driver/NVML version.";

    return false;
   }
   catch (DllNotFoundException)
   {
    fanSpeedPercent = 0;
    errorMessage =
     "NVIDIA NVML library is not available.";

    return false;
   }

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   return true;
  }

  /// <summary>
  /// The persistent fan setter: besides the session flag it stores the manual flag and the speed in
  /// the saved state, which TryRestoreSavedFanSettings later reapplies.
  /// </summary>
  public bool TrySetFanSpeed(
   uint fanIndex,
   uint fanSpeedPercent,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (_fanCount == 0)
   {
    errorMessage =
     "The fan count has not been read.";

    return false;
   }

   if (fanIndex >= _fanCount)
   {
    errorMessage =
     $"Invalid fan index: {fanIndex}.";

    return false;
   }

   if (fanSpeedPercent > 100)
   {
    errorMessage =
     "Fan speed must be within the range 0–100%.";

    return false;
   }

   int result =
    NvmlNative.
     nvmlDeviceSetFanSpeed_v2(
      _deviceHandle,
      fanIndex,
      fanSpeedPercent);

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   _manualFanControlEnabled = true;
   _voltageState.ManualFanControlEnabled =
    true;

   _voltageState.FanSpeedPercent =
    (int)fanSpeedPercent;

   _voltageState.Save();

   return true;
  }

  /// <summary>
  /// Same checks and write as TrySetFanSpeed, but manual mode is recorded for this session only.
  /// The saved fan settings are untouched, and missing NVML exports are caught.
  /// </summary>
  public bool TrySetFanSpeedRuntime(
   uint fanIndex,
   uint fanSpeedPercent,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (_fanCount == 0)
   {
    errorMessage =
     "The fan count has not been read.";

    return false;
   }

   if (fanIndex >= _fanCount)
   {
    errorMessage =
     $"Invalid fan index: {fanIndex}.";

    return false;
   }

   if (fanSpeedPercent > 100)
   {
    errorMessage =
     "Fan speed must be within the range 0–100%.";

    return false;
   }

   int result;

   try
   {
    result =
     NvmlNative.nvmlDeviceSetFanSpeed_v2(
      _deviceHandle,
      fanIndex,
      fanSpeedPercent);
   }
   catch (
    EntryPointNotFoundException)
   {
    errorMessage =
     "Manual fan control is not supported by this NVIDIA driver/NVML version.";

    return false;
   }
   catch (
    DllNotFoundException)
   {
    errorMessage =
     "NVIDIA NVML library is not available.";

    return false;
   }

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   _manualFanControlEnabled = true;

   return true;
  }

  /// <summary>
  /// Returns one fan to automatic but leaves _manualFanControlEnabled and the saved fan state as
  /// they were.
  /// </summary>
  public bool TryRestoreFanAuto(
   uint fanIndex,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (_fanCount == 0)
   {
    errorMessage =
     "The fan count has not been read.";

    return false;
   }

   if (fanIndex >= _fanCount)
   {
    errorMessage =
     $"Invalid fan index: {fanIndex}.";

    return false;
   }

   int result;

   try
   {
    result =
     NvmlNative.
      nvmlDeviceSetDefaultFanSpeed_v2(
       _deviceHandle,
       fanIndex);
   }
   catch (EntryPointNotFoundException)
   {
    errorMessage =
     "Automatic fan control restore is not supported by this NVIDIA driver/NVML version.";

    return false;
   }
   catch (DllNotFoundException)
   {
    errorMessage =
     "NVIDIA NVML library is not available.";

    return false;
   }

   if (result != NvmlSuccess)
   {
    errorMessage =
     GetNvmlErrorText(result);

    return false;
   }

   return true;
  }

  /// <summary>
  /// Walks the fans in order and stops at the first failure. Fans before it stay automatic, while
  /// the manual flags and saved speed are cleared only when every fan succeeds.
  /// </summary>
  public bool TryRestoreAllFansAuto(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (_fanCount == 0)
   {
    errorMessage =
     "The fan count has not been read.";

    return false;
   }

   for (uint fanIndex = 0;
    fanIndex < _fanCount;
    fanIndex++)
   {
    int result =
     NvmlNative.
      nvmlDeviceSetDefaultFanSpeed_v2(
       _deviceHandle,
       fanIndex);

    if (result != NvmlSuccess)
    {
     errorMessage =
      $"Failed to restore AUTO mode for fan {fanIndex}: " +
      GetNvmlErrorText(result);

     return false;
    }
   }

   _manualFanControlEnabled = false;
   _voltageState.ManualFanControlEnabled =
    false;

   _voltageState.FanSpeedPercent = 0;
   _voltageState.Save();

   return true;
  }

  /// <summary>
  /// Acts only when the saved state says manual control was on. Reads the fan count first if
  /// needed, then applies the clamped saved speed to every fan through TrySetFanSpeed. The first
  /// failing fan stops the loop.
  /// </summary>
  public bool
  TryRestoreSavedFanSettings(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (!_voltageState
      .ManualFanControlEnabled)
   {
    return true;
   }

   int fanSpeedPercent =
    Math.Clamp(
     _voltageState.FanSpeedPercent,
     0,
     100);

   if (_fanCount == 0)
   {
    if (!TryGetFanCount(
      out _,
      out errorMessage))
    {
     return false;
    }
   }

   // The count can be read successfully and still be zero.
   if (_fanCount == 0)
   {
    errorMessage =
     "No NVIDIA GPU fans were detected.";

    return false;
   }

   for (uint fanIndex = 0;
    fanIndex < _fanCount;
    fanIndex++)
   {
    if (!TrySetFanSpeed(
      fanIndex,
      (uint)fanSpeedPercent,
      out errorMessage))
    {
     return false;
    }
   }

   return true;
  }

  /// <summary>
  /// Runs the same teardown as Shutdown.
  /// </summary>
  public void Dispose()
  {
   Shutdown();
   GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Does nothing unless NVML was started. Fans go back to automatic before NVML shuts down,
  /// because that step still needs the device handle. NVAPI is then terminated and every cached
  /// field reset. The saved state is left as it is.
  /// </summary>
  public void Shutdown()
  {
   if (!_nvmlInitialized)
   {
    return;
   }

   if (_manualFanControlEnabled &&
    _deviceHandle != IntPtr.Zero)
   {
    if (_fanCount == 0)
    {
     TryGetFanCount(
      out _,
      out _);
    }

    if (_fanCount > 0)
    {
     RestoreFansAutoForShutdown();
    }
   }

   if (_nvApiInitialized)
   {
    NvApiNative.
    FenroVioNvApiTerminate();

    _nvApiInitialized = false;
   }

   NvmlNative.nvmlShutdown();

   _nvmlInitialized = false;
   _deviceHandle = IntPtr.Zero;
   _gpuName = string.Empty;

   _architecture =
    NvidiaArchitecture.Unknown;

   _fanCount = 0;
   _manualFanControlEnabled = false;
   _initialCoreOffsetMHz = 0;
   _initialMemoryOffsetMHz = 0;
   _initialVoltageBoostPercent = 0;
   _currentVfVoltageOffsetMillivolts = 0;
   _initialVfVoltageOffsetMillivolts = 0;
   _lastFenrovioCoreOffsetMHz = 0;
   _lastFenrovioMemoryOffsetMHz = 0;
   _lastFenrovioVoltageBoostPercent = 0;
   _initialPowerLimitWatts = 0;
   _initialStateCaptured = false;
  }

  /// <summary>
  /// Best effort: NVML results are ignored, so shutdown continues even if a fan refuses automatic
  /// mode.
  /// </summary>
  private void RestoreFansAutoForShutdown()
  {
   if (_deviceHandle == IntPtr.Zero)
   {
    return;
   }

   if (_fanCount == 0)
   {
    TryGetFanCount(
     out _,
     out _);
   }

   for (uint fanIndex = 0;
    fanIndex < _fanCount;
    fanIndex++)
   {
    NvmlNative.
     nvmlDeviceSetDefaultFanSpeed_v2(
      _deviceHandle,
      fanIndex);
   }

   _manualFanControlEnabled = false;
  }

  /// <summary>
  /// The core offset, memory offset and power limit must all be readable. On a failure it returns
  /// false, with earlier fields already written through the out parameters and
  /// _initialStateCaptured unchanged. A boost read failure is tolerated and recorded as 0. The V/F
  /// offset is copied from the tracked value.
  /// </summary>
  public bool TryCaptureInitialState(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (!TryGetCoreOffsetRange(
     out _initialCoreOffsetMHz,
     out _,
     out _,
     out errorMessage))
   {
    return false;
   }

   if (!TryGetMemoryOffsetRange(
     out _initialMemoryOffsetMHz,
     out _,
     out _,
     out errorMessage))
   {
    return false;
   }

   if (TryGetVoltageBoostPercent(
     out int initialVoltageBoostPercent,
     out _))
   {
    _initialVoltageBoostPercent =
     initialVoltageBoostPercent;
   }
   else
   {
    _initialVoltageBoostPercent = 0;
   }

   _initialVfVoltageOffsetMillivolts =
    _currentVfVoltageOffsetMillivolts;

   if (!TryGetPowerLimit(
     out _initialPowerLimitWatts,
     out _,
     out _,
     out errorMessage))
   {
    return false;
   }

   _initialStateCaptured = true;
   return true;
  }
  /// <summary>
  /// Builds a read-only text report. Only DLL, export and image-format exceptions become a message;
  /// any other exception propagates.
  /// </summary>
  public string GetVfReadOnlyDiagnostics()
  {
   try
   {
    if (!_nvApiInitialized)
    {
     int initialize =
      NvApiNative.FenroVioNvApiInitialize();

     if (initialize != 0)
     {
      return
       $"NVAPI initialization code: {initialize}";
     }

     _nvApiInitialized = true;
    }

    int probe =
     FenroVioNvApiProbeVfReadOnly(
      out int mask,
      out int status,
      out int control,
      out int setPresent);

    return
     $"Probe: {probe}\n" +
     $"GetMask: {mask}\n" +
     $"GetStatus: {status}\n" +
     $"GetControl: {control}\n" +
     $"SetControl interface present: {setPresent}\n" +
     $"Read-only test: no GPU settings changed.";
   }
   catch (Exception ex) when (
    ex is DllNotFoundException ||
    ex is EntryPointNotFoundException ||
    ex is BadImageFormatException)
   {
    return
     "V/F diagnostics unavailable: " +
     ex.Message;
   }
  }

  /// <summary>
  /// Sends millivolts to the bridge and, on success, tracks and saves the value. There is no range
  /// check here; TryRestoreSavedVfVoltageOffset clamps to -200..0 before calling.
  /// </summary>
  public bool TrySetVfCurveVoltageOffset(
   int offsetMillivolts,
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (!_nvApiInitialized)
   {
    var initializeResult =
     NvApiNative.FenroVioNvApiInitialize();

    if (initializeResult != 0)
    {
     errorMessage =
      $"NVAPI initialize failed ({initializeResult})";

     return false;
    }

    _nvApiInitialized = true;
   }

   var result =
    NvApiNative
     .FenroVioNvApiSetVfCurveVoltageOffset(
      offsetMillivolts);

   if (result != 0)
   {
    errorMessage =
     $"Failed to set NVIDIA undervolting. NVAPI code: {result}";

    // Codes from -200000 down to -200127 trigger the mismatch query: -200005 does, while -199999
    // and -200128 do not. The details are appended only when the query returns 1.
    if (result <= -200000 &&
     result > -200128)
    {
     try
     {
      int mismatchResult =
       FenroVioNvApiGetLastVfMismatch(
        out int point,
        out int requested,
        out int actual,
        out int previous,
        out int difference);

      if (mismatchResult == 1)
      {
       errorMessage +=
        $"\nV/F point: {point}" +
        $"\nRequested: {requested} kHz" +
        $"\nActual: {actual} kHz" +
        $"\nPrevious: {previous} kHz" +
        $"\nDifference: {difference} kHz";
      }
     }
     catch (
      EntryPointNotFoundException)
     {
      errorMessage +=
       "\nDiagnostic export missing: rebuild native DLL.";
     }
    }

    return false;
   }

   _currentVfVoltageOffsetMillivolts =
    offsetMillivolts;

   _voltageState
    .VfVoltageOffsetMillivolts =
    offsetMillivolts;

   _voltageState.Save();

   return true;
  }

  /// <summary>
  /// Only positive saved values are reapplied, since zero means nothing was saved. The power limit
  /// is still tried if the boost fails, and the errors are joined with "; ".
  /// </summary>
  public bool
  TryRestoreSavedVoltageBoostAndPower(
   out string errorMessage)
  {
   errorMessage = string.Empty;
   bool success = true;

   int savedVoltageBoostPercent =
    _voltageState
     .VoltageBoostPercent;

   uint savedPowerLimitWatts =
    _voltageState.PowerLimitWatts;

   if (savedVoltageBoostPercent > 0)
   {
    if (!TrySetVoltageBoostPercent(
      savedVoltageBoostPercent,
      out string boostError))
    {
     errorMessage =
      "Voltage Boost: " +
      boostError;

     success = false;
    }
   }

   if (savedPowerLimitWatts > 0)
   {
    if (!TrySetPowerLimit(
      savedPowerLimitWatts,
      out string powerError))
    {
     errorMessage +=
      (errorMessage.Length > 0
       ? "; "
       : "") +
      "Power Limit: " +
      powerError;

     success = false;
    }
   }

   return success;
  }
  /// <summary>
  /// Clamps the saved offset to -200..0, so -250 becomes -200 and +50 becomes 0. The clamped value
  /// is tracked even when it is zero, in which case the method returns true without writing.
  /// </summary>
  public bool
  TryRestoreSavedVfVoltageOffset(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   int savedOffset =
    Math.Clamp(
     _voltageState
      .VfVoltageOffsetMillivolts,
     -200,
     0);

   _currentVfVoltageOffsetMillivolts =
    savedOffset;

   if (savedOffset == 0)
   {
    return true;
   }

   return
    TrySetVfCurveVoltageOffset(
     savedOffset,
     out errorMessage);
  }

  /// <summary>
  /// Unknown is set first, so any failure leaves it in place. Ids not listed, such as 0x150, map to
  /// NextGeneration rather than Unknown.
  /// </summary>
  private bool DetectArchitecture(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   _architecture =
    NvidiaArchitecture.Unknown;

   if (!TryGetArchitectureId(
     out uint architectureId,
     out errorMessage))
   {
    return false;
   }

   _architecture =
    architectureId switch
    {
     0xE0 =>
      NvidiaArchitecture.Tesla,
     0xF0 =>
      NvidiaArchitecture.Fermi,
     0x100 =>
      NvidiaArchitecture.Kepler,
     0x110 or 0x120 =>
      NvidiaArchitecture.Maxwell,
     0x130 =>
      NvidiaArchitecture.Pascal,
     0x160 =>
      NvidiaArchitecture.Turing,
     0x170 =>
      NvidiaArchitecture.Ampere,
     0x190 =>
      NvidiaArchitecture.Ada,
     0x1B0 =>
      NvidiaArchitecture.Blackwell,
     _ =>
      NvidiaArchitecture.NextGeneration
    };

   return true;
  }

  /// <summary>
  /// Reports the active voltage control in priority order: a negative tracked V/F offset in
  /// millivolts, then the boost percent, then NVAPI's voltage offset range. isPercent tells the
  /// caller the unit of value. Example: a tracked -75 returns -75 with range -200..200 and
  /// isPercent false.
  /// </summary>
  public bool TryGetVoltage(
   out int value,
   out int minimum,
   out int maximum,
   out bool isPercent,
   out string errorMessage)
  {
   value = 0;
   minimum = 0;
   maximum = 0;
   isPercent = true;
   errorMessage = string.Empty;

   if (_currentVfVoltageOffsetMillivolts < 0)
   {
    value = _currentVfVoltageOffsetMillivolts;
    minimum = -200;
    maximum = 200;
    isPercent = false;
    return true;
   }

   if (TryGetVoltageBoostPercent(
    out int percent,
    out _))
   {
    value = percent;
    minimum = -100;
    maximum = 200;
    isPercent = true;
    return true;
   }

   if (TryGetVoltageOffsetRange(
    out int off,
    out int min,
    out int max,
    out _))
   {
    value = off;
    minimum = min;
    maximum = max;
    isPercent = false;
    return true;
   }

   errorMessage =
    "Voltage control is not available.";

   return false;
  }

  /// <summary>
  /// GPUs that LegacyVoltageControl treats as legacy are handled there entirely. Otherwise a
  /// positive value is a boost percent, a negative value is a V/F offset in millivolts, and zero
  /// clears both. Each branch first zeroes the other mechanism, so only one is active. Returns
  /// false with an empty message when the required mode isn't supported.
  /// </summary>
  public bool TrySetVoltage(
   int value,
   out string errorMessage)
  {
   if (LegacyVoltageControl.IsLegacyGpu(this))
   {
    return LegacyVoltageControl.TrySetVoltage(
     this,
     value,
     out errorMessage);
   }

   errorMessage = string.Empty;

   if (value > 0)
   {
    if (!SupportsVoltageBoost)
     return false;

    // A negative V/F offset is cleared first, so going from -50 mV to +30% writes 0 mV and then
    // 30%.
    if (_currentVfVoltageOffsetMillivolts < 0
     && SupportsVfCurveVoltageOffset
     && !TrySetVfCurveVoltageOffset(
      0,
      out errorMessage))
    {
     return false;
    }

    return TrySetVoltageBoostPercent(
     value,
     out errorMessage);
   }

   if (value < 0)
   {
    if (!SupportsVfCurveVoltageOffset)
     return false;

    if (SupportsVoltageBoost
     && !TrySetVoltageBoostPercent(
      0,
      out errorMessage))
    {
     return false;
    }

    return TrySetVfCurveVoltageOffset(
     value,
     out errorMessage);
   }

   // Zero clears each supported mechanism. An unsupported one is skipped rather than causing a
   // failure.
   if (SupportsVoltageBoost
    && !TrySetVoltageBoostPercent(
     0,
     out errorMessage))
   {
    return false;
   }

   if (SupportsVfCurveVoltageOffset
    && !TrySetVfCurveVoltageOffset(
     0,
     out errorMessage))
   {
    return false;
   }

   return true;
  }

  /// <summary>
  /// Resets to neutral values rather than the captured ones: zero offsets, zero voltage and the
  /// driver's default power limit. Stops at the first failing step, leaving earlier changes
  /// applied. On success it clears the saved overclock state and records the defaults as the
  /// captured initial state.
  /// </summary>
  public bool TryRestoreInitialState(
   out string errorMessage)
  {
   errorMessage = string.Empty;

   if (_deviceHandle == IntPtr.Zero)
   {
    errorMessage =
     "NVIDIA GPU was not detected.";

    return false;
   }

   if (!TrySetCoreOffset(
     0,
     out errorMessage))
   {
    return false;
   }

   if (!TrySetMemoryOffset(
     0,
     out errorMessage))
   {
    return false;
   }

   if (!TrySetVoltage(
     0,
     out errorMessage))
   {
    return false;
   }

   if (
    !TryGetDefaultPowerLimit(
     out uint defaultPowerLimit,
     out errorMessage))
   {
    return false;
   }

   if (!TrySetPowerLimit(
     defaultPowerLimit,
     out errorMessage))
   {
    return false;
   }

   ClearSavedOverclockState();

   _initialCoreOffsetMHz = 0;
   _initialMemoryOffsetMHz = 0;
   _initialVoltageBoostPercent = 0;
   _initialVfVoltageOffsetMillivolts = 0;
   _initialPowerLimitWatts = defaultPowerLimit;
   _initialStateCaptured = true;

   return true;
  }

  /// <summary>
  /// Stores the flag and saves at once; ClearSavedOverclockState leaves it untouched.
  /// </summary>
  public void SetSuppressExternalOverclockWarning(
   bool suppress)
  {
   _voltageState
    .SuppressExternalOverclockWarning =
    suppress;

   _voltageState.Save();
  }
 }
}
