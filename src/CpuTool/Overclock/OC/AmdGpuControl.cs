/*
 * Wraps a native ADLX bridge, reached through ADLXNative, to read and change an AMD GPU's core and
 * memory maximum frequency, power limit, voltage and fan speed, turning each native result code
 * into a bool plus an error message. Calls must follow an order: Initialize, then DetectFirstGpu,
 * then DetectTuningCapabilities, because most later methods first check the _initialized,
 * _gpuDetected and matching Supports* flags that those steps set. The frequency, power and voltage
 * setters read the live range from the bridge and reject values outside it before writing. Voltage
 * is exposed as a signed offset from a default and converted to the card's own form once its
 * control mode has been detected and cached. Shutdown returns the fan to automatic control if it
 * was changed, terminates the bridge and clears every cached value.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using CpuTool.Overclock.OC.Amd;

namespace CpuTool.Overclock.OC;

/// <summary>
/// Provides access to the AMD GPU tuning capabilities exposed by the native FenroVio ADLX bridge.
/// </summary>
public sealed class AmdGpuControl : IDisposable
{
    /// <summary>
    /// Set only by a successful Initialize and cleared by Shutdown; every bridge-facing method
    /// except the voltage-offset pair checks it first.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set only after DetectFirstGpu has read both the GPU count and the name; most tuning calls
    /// refuse to run while it is false.
    /// </summary>
    private bool _gpuDetected;
    private string _gpuName = string.Empty;
    // Captured native settings and limits.
    private int _initialCoreFrequencyMHz;
    private int _initialMemoryFrequencyMHz;
    private int _initialPowerLimitPercent;
    /// <summary>
    /// Filled together with the two fan limits below by TryGetFanTuningInfo; TrySetFanSpeedPercent
    /// treats a zero here as "limits not loaded yet" and fetches them again.
    /// </summary>
    private uint _fanCurvePointCount;
    private int _minimumFanSpeedPercent;
    private int _maximumFanSpeedPercent;

    // Recovery flags.
    private bool _initialStateCaptured;
    private bool _manualFanControlEnabled;

    // ADLX may report either absolute millivolts or an offset.
    private AmdVoltageControlType _voltageControlType = AmdVoltageControlType.Unsupported;
    /// <summary>
    /// These three values are written by TryDetectVoltageControlType and hold the offset range the
    /// UI works in. In absolute mode they are the range ends minus the default, and in offset mode
    /// they are the native range as reported.
    /// </summary>
    private int _defaultVoltageMillivolts;
    private int _minimumVoltageOffsetMillivolts;
    private int _maximumVoltageOffsetMillivolts;

    /// <summary>
    /// Each Supports* flag starts false, is set only by DetectTuningCapabilities and is cleared by
    /// Shutdown, so until that detection runs every guarded getter and setter fails.
    /// </summary>
    public bool SupportsCoreTuning
    {
        get;
        private set;
    }

    public bool SupportsMemoryTuning
    {
        get;
        private set;
    }

    public bool SupportsVoltageTuning
    {
        get;
        private set;
    }

    public bool SupportsPowerTuning
    {
        get;
        private set;
    }

    public bool SupportsFanTuning
    {
        get;
        private set;
    }

    public uint FanCurvePointCount => _fanCurvePointCount;

    public int MinimumFanSpeedPercent => _minimumFanSpeedPercent;

    public int MaximumFanSpeedPercent => _maximumFanSpeedPercent;

    /// <summary>
    /// Initializes the native AMD ADLX bridge.
    /// </summary>
    public bool Initialize(out string errorMessage)
    {
        errorMessage = string.Empty;

        // A repeat call returns success without calling the native initializer again, so calling
        // this more than once is harmless.
        if (_initialized)
        {
            return true;
        }

        try
        {
            AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxInitialize();

            if (result.IsSuccess())
            {
                _initialized = true;
                return true;
            }

            // The message keeps the numeric ADLX code next to its description so an unlisted
            // failure can still be told apart.
            errorMessage = $"{result.GetDescription()} (ADLX code: {(int)result})";
            return false;
        }
        catch (DllNotFoundException)
        {
            errorMessage = "AMD ADLX bridge is not available.";
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            errorMessage = "AMD ADLX bridge is incompatible or incomplete.";
            return false;
        }
        catch (BadImageFormatException)
        {
            errorMessage = "AMD ADLX bridge has an incompatible architecture.";
            return false;
        }
    }

    /// <summary>
    /// Gets the currently available AMD GPU voltage range.
    /// </summary>
    public bool TryGetVoltageRange(
        out int currentVoltageMillivolts,
        out int minimumVoltageMillivolts,
        out int maximumVoltageMillivolts,
        out string errorMessage)
    {
        currentVoltageMillivolts = 0;
        minimumVoltageMillivolts = 0;
        maximumVoltageMillivolts = 0;
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsVoltageTuning)
        {
            errorMessage = "Manual GPU voltage control is not supported.";
            return false;
        }

        // The bridge fills the three out values directly, so on success the caller receives them
        // unchanged and on failure they may hold whatever the bridge wrote.
        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxGetVoltageRange(
            out currentVoltageMillivolts,
            out minimumVoltageMillivolts,
            out maximumVoltageMillivolts);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads only the default voltage, behind the same three guards as the other voltage reads.
    /// </summary>
    private bool TryGetDefaultVoltage(out int defaultVoltageMillivolts, out string errorMessage)
    {
        defaultVoltageMillivolts = 0;
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsVoltageTuning)
        {
            errorMessage = "Manual GPU voltage control is not supported.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxGetDefaultVoltage(out defaultVoltageMillivolts);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Detects whether the video card uses an absolute ADLX voltage or a signed offset around 0 mV.
    /// </summary>
    public bool TryDetectVoltageControlType(out int currentOffsetMillivolts, out string errorMessage)
    {
        currentOffsetMillivolts = 0;
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsVoltageTuning)
        {
            errorMessage = "Manual GPU voltage control is not supported.";
            return false;
        }

        // One native call returns the current value, the range, the default and the control mode,
        // so the offset range and the default are cached together from a single reading.
        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxGetVoltageInfo(
            out int currentVoltageMillivolts,
            out int rangeMinimumMillivolts,
            out int rangeMaximumMillivolts,
            out int defaultVoltageMillivolts,
            out uint voltageControlType);

        if (result.IsFailure())
        {
            // Resetting to Unsupported makes the next TrySetVoltageOffset or
            // TryRestoreDefaultVoltage try detection again instead of using stale values.
            _voltageControlType = AmdVoltageControlType.Unsupported;
            errorMessage = result.GetDescription();
            return false;
        }

        switch (voltageControlType)
        {
            // Native mode 0 is absolute millivolts. For example, with default 1150, range 800–1200
            // and current 1100, the offset range becomes −350 to +50 and the current offset is
            // −50. The current offset is clamped to at most 0, so a current 1180 (+30) is reported
            // as 0.
            case 0:
                _voltageControlType = AmdVoltageControlType.AbsoluteMillivolts;
                _defaultVoltageMillivolts = defaultVoltageMillivolts;
                _minimumVoltageOffsetMillivolts = rangeMinimumMillivolts - defaultVoltageMillivolts;
                _maximumVoltageOffsetMillivolts = rangeMaximumMillivolts - defaultVoltageMillivolts;
                currentOffsetMillivolts = Math.Clamp(
                    currentVoltageMillivolts - defaultVoltageMillivolts,
                    _minimumVoltageOffsetMillivolts,
                    0);
                return true;

            // Native mode 1 already works in offsets, so the range is kept as reported and the
            // default is 0. A current reading of −30 inside range −200 to +50 is returned as −30,
            // while any positive reading is clamped down to 0.
            case 1:
                _voltageControlType = AmdVoltageControlType.OffsetMillivolts;
                _defaultVoltageMillivolts = 0;
                _minimumVoltageOffsetMillivolts = rangeMinimumMillivolts;
                _maximumVoltageOffsetMillivolts = rangeMaximumMillivolts;
                currentOffsetMillivolts = Math.Clamp(
                    currentVoltageMillivolts,
                    _minimumVoltageOffsetMillivolts,
                    0);
                return true;

            // Any other native mode leaves the type Unsupported, so later offset calls keep
            // retrying detection and keep failing with this message.
            default:
                _voltageControlType = AmdVoltageControlType.Unsupported;
                errorMessage = $"Unknown AMD voltage control mode: {voltageControlType}.";
                return false;
        }
    }

    /// <summary>
    /// Applies a signed offset relative to the ADLX default voltage.
    /// The UI always uses 0 mV as the automatic/default voltage and negative values as reductions.
    /// </summary>
    public bool TrySetVoltageOffset(int voltageOffsetMillivolts, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!SupportsVoltageTuning)
        {
            errorMessage = "Manual GPU voltage control is not supported.";
            return false;
        }

        // Detection runs lazily, only while the type is still Unsupported; after one success the
        // cached type and ranges are reused until Shutdown clears them.
        if (_voltageControlType == AmdVoltageControlType.Unsupported &&
            !TryDetectVoltageControlType(out _, out errorMessage))
        {
            return false;
        }

        // This check uses the cached offset range from detection. TrySetVoltage checks the
        // resulting value again against the range it reads live.
        if (voltageOffsetMillivolts < _minimumVoltageOffsetMillivolts ||
            voltageOffsetMillivolts > _maximumVoltageOffsetMillivolts)
        {
            errorMessage =
                $"GPU voltage must be within the range " +
                $"{_minimumVoltageOffsetMillivolts}–{_maximumVoltageOffsetMillivolts} mV.";
            return false;
        }

        // In absolute mode the offset is added to the cached default, for example 1150 + (−50) =
        // 1100 mV. In offset mode the offset is passed through as is. int.MinValue marks any other
        // type and is caught just below.
        int absoluteVoltageMillivolts = _voltageControlType switch
        {
            AmdVoltageControlType.AbsoluteMillivolts =>
                _defaultVoltageMillivolts + voltageOffsetMillivolts,

            AmdVoltageControlType.OffsetMillivolts =>
                voltageOffsetMillivolts,

            _ => int.MinValue
        };

        if (absoluteVoltageMillivolts == int.MinValue)
        {
            errorMessage = "AMD voltage control method was not recognized.";
            return false;
        }

        return TrySetVoltage(absoluteVoltageMillivolts, out errorMessage);
    }

    /// <summary>
    /// Restores the ADLX default voltage. For absolute-mV cards this is the captured ADLX default;
    /// for offset-mV cards this is the true ADLX automatic state, which the UI displays as 0 mV.
    /// </summary>
    public bool TryRestoreDefaultVoltage(out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!SupportsVoltageTuning)
        {
            errorMessage = "Manual GPU voltage control is not supported.";
            return false;
        }

        if (_voltageControlType == AmdVoltageControlType.Unsupported &&
            !TryDetectVoltageControlType(out _, out errorMessage))
        {
            return false;
        }

        // The restore target is the cached default in absolute mode and 0 in offset mode, the same
        // values an offset of 0 would produce through TrySetVoltageOffset.
        int targetVoltageMillivolts = _voltageControlType switch
        {
            AmdVoltageControlType.AbsoluteMillivolts => _defaultVoltageMillivolts,
            AmdVoltageControlType.OffsetMillivolts => 0,
            _ => int.MinValue
        };

        if (targetVoltageMillivolts == int.MinValue)
        {
            errorMessage = "AMD voltage control method was not recognized.";
            return false;
        }

        return TrySetVoltage(targetVoltageMillivolts, out errorMessage);
    }

    /// <summary>
    /// True only after detection has chosen offset mode; it reads false both for absolute mode and
    /// before any detection.
    /// </summary>
    public bool UsesVoltageOffset => _voltageControlType == AmdVoltageControlType.OffsetMillivolts;

    public int DefaultVoltageMillivolts => _defaultVoltageMillivolts;

    public int MinimumVoltageOffsetMillivolts => _minimumVoltageOffsetMillivolts;

    public int MaximumVoltageOffsetMillivolts => _maximumVoltageOffsetMillivolts;

    /// <summary>
    /// Sets the AMD GPU voltage by the native ADLX bridge.
    /// </summary>
    public bool TrySetVoltage(int voltageMillivolts, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsVoltageTuning)
        {
            errorMessage = "Manual GPU voltage control is not supported.";
            return false;
        }

        // The range is read fresh on each call, so a failed range read blocks the write and passes
        // the bridge's message on through errorMessage.
        if (!TryGetVoltageRange(
                out _,
                out int minimumVoltageMillivolts,
                out int maximumVoltageMillivolts,
                out errorMessage))
        {
            return false;
        }

        // Both bounds are inclusive: with range 800–1200, both 800 and 1200 are accepted and 1201
        // is rejected.
        if (voltageMillivolts < minimumVoltageMillivolts ||
            voltageMillivolts > maximumVoltageMillivolts)
        {
            errorMessage =
                $"GPU voltage must be within the range " +
                $"{minimumVoltageMillivolts}–{maximumVoltageMillivolts} mV.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxSetVoltage(voltageMillivolts);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Detects the first AMD GPU available via ADLX and returns its name.
    /// </summary>
    public bool DetectFirstGpu(out string gpuName, out string errorMessage)
    {
        gpuName = string.Empty;
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        // The count is read first so that zero GPUs gives a clear message instead of relying on
        // the name call to fail.
        AdlxResult gpuCountResult = (AdlxResult)ADLXNative.FenroVioAdlxGetGpuCount(out uint gpuCount);

        if (gpuCountResult.IsFailure())
        {
            errorMessage = gpuCountResult.GetDescription();
            return false;
        }

        if (gpuCount == 0)
        {
            errorMessage = "No AMD GPU was detected.";
            return false;
        }

        // The buffer's capacity, 256 characters here, is passed as its size so the bridge knows
        // how much room it may fill.
        var buffer = new StringBuilder(256);

        AdlxResult nameResult = (AdlxResult)ADLXNative.FenroVioAdlxGetFirstGpuName(
            buffer,
            (uint)buffer.Capacity);

        if (nameResult.IsFailure())
        {
            errorMessage = nameResult.GetDescription();
            return false;
        }

        // The flag and cached name change only after the name read succeeds; a failed call returns
        // without touching either, so an earlier detection stays in place.
        _gpuName = buffer.ToString();
        _gpuDetected = true;
        gpuName = _gpuName;
        return true;
    }

    /// <summary>
    /// Reads AMD manual fan control capabilities and fan speed limits from the native bridge.
    /// </summary>
    public bool TryGetFanTuningInfo(out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsFanTuning)
        {
            errorMessage = "Manual fan control is not supported.";
            return false;
        }

        // The out arguments write straight into the cached fields, so the public fan properties
        // and TrySetFanSpeedPercent see the new limits as soon as the call returns.
        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxGetFanTuningInfo(
            out _fanCurvePointCount,
            out _minimumFanSpeedPercent,
            out _maximumFanSpeedPercent);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Captures the initial AMD settings before applying new ones through the native bridge.
    /// </summary>
    public bool TryCaptureInitialState(out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        // The captured values are held by the bridge, not by this class, which keeps only the flag
        // that lets TryRestoreInitialState run.
        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxCaptureInitialState();

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        _initialStateCaptured = true;
        return true;
    }

    /// <summary>
    /// Restores the AMD settings captured before the first change.
    /// </summary>
    public bool TryRestoreInitialState(out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!_initialStateCaptured)
        {
            errorMessage = "Initial settings have not been saved.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxRestoreInitialState();

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        // After a successful restore the manual-fan flag is cleared, so Shutdown will not also
        // reset the fan to automatic control.
        _manualFanControlEnabled = false;

        return true;
    }

    /// <summary>
    /// Sets a fixed AMD fan speed through the native bridge.
    /// </summary>
    public bool TrySetFanSpeedPercent(int speedPercent, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsFanTuning)
        {
            errorMessage = "Manual fan control is not supported.";
            return false;
        }

        // The limits are loaded on first use. If the bridge itself reports zero curve points, the
        // limits are fetched again on every call.
        if (_fanCurvePointCount == 0 &&
            !TryGetFanTuningInfo(out errorMessage))
        {
            return false;
        }

        // The cached limits bound the request inclusively; for example, with limits 20–100 a
        // request of 10 or 110 is rejected without reaching the bridge.
        if (speedPercent < _minimumFanSpeedPercent ||
            speedPercent > _maximumFanSpeedPercent)
        {
            errorMessage =
                $"Fan speed must be within the range " +
                $"{_minimumFanSpeedPercent}–{_maximumFanSpeedPercent}%.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxSetFanSpeedPercent(speedPercent);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        // This flag is what makes Shutdown return the fan to automatic control later.
        _manualFanControlEnabled = true;
        return true;
    }

    /// <summary>
    /// Restores the AMD automatic fan-control profile through the native bridge.
    /// </summary>
    public bool TryRestoreDefaultFanControl(out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsFanTuning)
        {
            errorMessage = "Manual fan control is not supported.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxRestoreDefaultFanControl();

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        _manualFanControlEnabled = false;
        return true;
    }

    /// <summary>
    /// Disposal only delegates to Shutdown, which does nothing when not initialized, so disposing
    /// twice or after Shutdown is harmless.
    /// </summary>
    public void Dispose()
    {
        Shutdown();
    }

    /// <summary>
    /// Restores automatic fan control if needed and releases the native ADLX bridge.
    /// </summary>
    public void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        // Return the fan to automatic control before the bridge is terminated.
        if (_manualFanControlEnabled && _gpuDetected)
        {
            TryRestoreDefaultFanControl(out _);
        }

        ADLXNative.FenroVioAdlxTerminate();

        // Every cached value returns to its starting state, so the same instance can be
        // initialized and detected again from scratch.
        _initialized = false;
        _gpuDetected = false;
        _gpuName = string.Empty;
        _fanCurvePointCount = 0;
        _minimumFanSpeedPercent = 0;
        _maximumFanSpeedPercent = 0;
        SupportsCoreTuning = false;
        SupportsMemoryTuning = false;
        SupportsVoltageTuning = false;
        SupportsPowerTuning = false;
        SupportsFanTuning = false;
        _voltageControlType = AmdVoltageControlType.Unsupported;
        _defaultVoltageMillivolts = 0;
        _minimumVoltageOffsetMillivolts = 0;
        _maximumVoltageOffsetMillivolts = 0;
        _initialCoreFrequencyMHz = 0;
        _initialMemoryFrequencyMHz = 0;
        _initialPowerLimitPercent = 0;
        _initialStateCaptured = false;
        _manualFanControlEnabled = false;
    }

    /// <summary>
    /// Indicates whether the native ADLX bridge is initialized.
    /// </summary>
    public bool IsInitialized => _initialized;

    public bool IsGpuDetected => _gpuDetected;

    public string GpuName => _gpuName;

    public bool IsInitialStateCaptured => _initialStateCaptured;

    public bool IsManualFanControlEnabled => _manualFanControlEnabled;

    public int InitialCoreFrequencyMHz => _initialCoreFrequencyMHz;

    public int InitialMemoryFrequencyMHz => _initialMemoryFrequencyMHz;

    public int InitialPowerLimitPercent => _initialPowerLimitPercent;

    /// <summary>
    /// These values are the class's own and do not match the native mode codes: native 0 maps to
    /// AbsoluteMillivolts and native 1 to OffsetMillivolts. Unsupported is 0, so it is also the
    /// default for an unset field.
    /// </summary>
    private enum AmdVoltageControlType : int
    {
        Unsupported = 0,
        AbsoluteMillivolts = 1,
        OffsetMillivolts = 2
    }

    /// <summary>
    /// Detects the AMD GPU tuning capabilities exposed by the native bridge.
    /// </summary>
    public bool DetectTuningCapabilities(out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        // Each capability comes back as an unsigned integer, and any nonzero value counts as
        // supported.
        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxGetTuningCapabilities(
            out uint coreTuningSupported,
            out uint memoryTuningSupported,
            out uint powerTuningSupported,
            out uint fanTuningSupported,
            out uint voltageTuningSupported);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        // Running this again overwrites all five flags, so a capability the bridge no longer
        // reports is switched off as well as on.
        SupportsCoreTuning = coreTuningSupported != 0;
        SupportsMemoryTuning = memoryTuningSupported != 0;
        SupportsPowerTuning = powerTuningSupported != 0;
        SupportsFanTuning = fanTuningSupported != 0;
        SupportsVoltageTuning = voltageTuningSupported != 0;

        return true;
    }

    /// <summary>
    /// Gets the current GPU core/max-frequency range from the native ADLX bridge.
    /// </summary>
    public bool TryGetCoreMaxFrequencyRange(
        out int currentFrequencyMHz,
        out int minimumFrequencyMHz,
        out int maximumFrequencyMHz,
        out string errorMessage)
    {
        currentFrequencyMHz = 0;
        minimumFrequencyMHz = 0;
        maximumFrequencyMHz = 0;
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsCoreTuning)
        {
            errorMessage = "Manual GPU frequency control is not supported.";
            return false;
        }

        // Like the other range getters, this returns the bridge's values without checking them or
        // caching them.
        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxGetCoreMaxFrequencyRange(
            out currentFrequencyMHz,
            out minimumFrequencyMHz,
            out maximumFrequencyMHz);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the requested GPU core maximum frequency through the native bridge.
    /// </summary>
    public bool TrySetCoreMaxFrequency(int frequencyMHz, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsCoreTuning)
        {
            errorMessage = "Manual GPU frequency control is not supported.";
            return false;
        }

        // The range is read live before every write, so a limit that has changed since the last
        // read is still enforced.
        if (!TryGetCoreMaxFrequencyRange(
                out _,
                out int minimumFrequencyMHz,
                out int maximumFrequencyMHz,
                out errorMessage))
        {
            return false;
        }

        // The bounds are inclusive; with a reported range of 500–2800 MHz, 2800 is accepted and
        // 3000 is rejected before any native call.
        if (frequencyMHz < minimumFrequencyMHz ||
            frequencyMHz > maximumFrequencyMHz)
        {
            errorMessage =
                $"GPU frequency must be within the range " +
                $"{minimumFrequencyMHz}–{maximumFrequencyMHz} MHz.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxSetCoreMaxFrequency(frequencyMHz);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Gets the current GPU Power Limit range from the native ADLX bridge.
    /// </summary>
    public bool TryGetPowerLimitRange(
        out int currentLimitPercent,
        out int minimumLimitPercent,
        out int maximumLimitPercent,
        out string errorMessage)
    {
        currentLimitPercent = 0;
        minimumLimitPercent = 0;
        maximumLimitPercent = 0;
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsPowerTuning)
        {
            errorMessage = "Manual power limit control is not supported.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxGetPowerLimitRange(
            out currentLimitPercent,
            out minimumLimitPercent,
            out maximumLimitPercent);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the requested GPU Power Limit through the native bridge.
    /// </summary>
    public bool TrySetPowerLimit(int limitPercent, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsPowerTuning)
        {
            errorMessage = "Manual power limit control is not supported.";
            return false;
        }

        // As with frequency, the power range is read again on every call instead of being cached.
        if (!TryGetPowerLimitRange(
                out _,
                out int minimumLimitPercent,
                out int maximumLimitPercent,
                out errorMessage))
        {
            return false;
        }

        // The limit is given in percent and checked inclusively, so with range −10 to 15 a value
        // of 20 is rejected.
        if (limitPercent < minimumLimitPercent ||
            limitPercent > maximumLimitPercent)
        {
            errorMessage =
                $"Power Limit must be within the range " +
                $"{minimumLimitPercent}%–{maximumLimitPercent}%.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxSetPowerLimit(limitPercent);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Gets the current GPU memory/max-frequency range from the native ADLX bridge.
    /// </summary>
    public bool TryGetMemoryMaxFrequencyRange(
        out int currentFrequencyMHz,
        out int minimumFrequencyMHz,
        out int maximumFrequencyMHz,
        out string errorMessage)
    {
        currentFrequencyMHz = 0;
        minimumFrequencyMHz = 0;
        maximumFrequencyMHz = 0;
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsMemoryTuning)
        {
            errorMessage = "Manual memory frequency control is not supported.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxGetMemoryMaxFrequencyRange(
            out currentFrequencyMHz,
            out minimumFrequencyMHz,
            out maximumFrequencyMHz);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike the other reads, this checks no tuning capability and gives no message. It returns
    /// true only when the bridge succeeds and reports a frequency above zero.
    /// </summary>
    public bool TryGetDefaultCoreFrequency(out int frequencyMHz)
    {
        frequencyMHz = 0;

        if (!_initialized || !_gpuDetected)
        {
            return false;
        }

        // A successful call that reports 0 MHz or less still returns false, although frequencyMHz
        // keeps the value the bridge wrote.
        return ((AdlxResult)ADLXNative.FenroVioAdlxGetDefaultCoreFrequency(out frequencyMHz)).IsSuccess() &&
               frequencyMHz > 0;
    }

    /// <summary>
    /// Follows the same rules as TryGetDefaultCoreFrequency: no capability check, no message, and a
    /// non-positive result counts as failure.
    /// </summary>
    public bool TryGetDefaultMemoryFrequency(out int frequencyMHz)
    {
        frequencyMHz = 0;

        if (!_initialized || !_gpuDetected)
        {
            return false;
        }

        return ((AdlxResult)ADLXNative.FenroVioAdlxGetDefaultMemoryFrequency(out frequencyMHz)).IsSuccess() &&
               frequencyMHz > 0;
    }

    /// <summary>
    /// Sets the requested GPU memory maximum frequency through the native bridge.
    /// </summary>
    public bool TrySetMemoryMaxFrequency(int frequencyMHz, out string errorMessage)
    {
        errorMessage = string.Empty;

        if (!_initialized)
        {
            errorMessage = "ADLX has not been initialized.";
            return false;
        }

        if (!_gpuDetected)
        {
            errorMessage = "AMD GPU was not detected.";
            return false;
        }

        if (!SupportsMemoryTuning)
        {
            errorMessage = "Manual memory frequency control is not supported.";
            return false;
        }

        // The memory range is read fresh before every write, and a failed read blocks the write
        // with the bridge's message.
        if (!TryGetMemoryMaxFrequencyRange(
                out _,
                out int minimumFrequencyMHz,
                out int maximumFrequencyMHz,
                out errorMessage))
        {
            return false;
        }

        if (frequencyMHz < minimumFrequencyMHz ||
            frequencyMHz > maximumFrequencyMHz)
        {
            errorMessage =
                $"Memory frequency must be within the range " +
                $"{minimumFrequencyMHz}–{maximumFrequencyMHz} MHz.";
            return false;
        }

        AdlxResult result = (AdlxResult)ADLXNative.FenroVioAdlxSetMemoryMaxFrequency(frequencyMHz);

        if (result.IsFailure())
        {
            errorMessage = result.GetDescription();
            return false;
        }

        return true;
    }
}
