/*
 * Estimates AMD Family 15h/16h package power from the per-compute-unit power accumulator MSRs.
 * Initialize checks the vendor and family, reads CPUID for the accumulated-power flag and the
 * sample-time ratio, opens the MSR backend and reads the accumulator maximum. IsAvailable becomes
 * true only when every one of those steps passes. Update then takes two reading passes about 10 ms
 * apart on one primary thread per compute unit, turns each unit's accumulator and PTSC deltas into
 * microwatts, and sums them into the snapshot's package power unless it is already set. Failures
 * are appended to Errors instead of thrown.
 */
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors.Providers;

public sealed class Family15hPowerProvider : IAmdSensorProvider
{
    /// <summary>
    /// The value is read per compute unit, so each read has to run on a thread of that unit (see
    /// TryReadSample).
    /// </summary>
    private const uint MSR_CU_PWR_ACCUMULATOR = 0xC001_007A;
    /// <summary>
    /// This is the wrap-around bound for the accumulator, read once in Initialize; a zero value
    /// leaves the provider unavailable.
    /// </summary>
    private const uint MSR_CU_MAX_PWR_ACCUMULATOR = 0xC001_007B;
    /// <summary>
    /// The delta of this counter is the divisor in the power formula.
    /// </summary>
    private const uint MSR_PTSC = 0xC001_0280;

    /// <summary>
    /// Initialize clears this list, but Update only appends to it, so it grows with each failing
    /// update.
    /// </summary>
    private readonly List<string> _errors = new();

    private AmdCpuInfo? _cpuInfo;
    private AmdCpuTopology? _topology;

    private PawnIoMsrAccess? _msrAccess;
    private MsrReader? _msrReader;

    /// <summary>
    /// Holds CPUID 0x8000_0007 ECX, used unmodified as a multiplier; zero makes MeasurePackagePower
    /// return null.
    /// </summary>
    private uint _powerSampleRatio;
    private ulong _maxAccumulator;
    private bool _accumulatedPowerSupported;

    public string Name => "AMD Family 15h/16h Accumulated Power";

    public bool IsAvailable { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    public void Initialize(AmdCpuInfo cpuInfo)
    {
        // Every field is reset first so a repeated call never keeps state from an earlier,
        // possibly successful, initialization.
        _errors.Clear();
        IsAvailable = false;

        _cpuInfo = null;
        _topology = null;
        _msrReader = null;
        _msrAccess = null;
        _powerSampleRatio = 0;
        _maxAccumulator = 0;
        _accumulatedPowerSupported = false;

        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (cpuInfo.Family != 0x15 && cpuInfo.Family != 0x16)
        {
            _errors.Add(
                $"AMD Family {cpuInfo.Family:X}h " +
                "does not use this provider.");

            return;
        }

        try
        {
            _cpuInfo = cpuInfo;
            _topology = AmdCpuTopology.Detect(cpuInfo);

            // CPUID is checked before the MSR backend is created, so an unsupported CPU never
            // opens it.
            DetectAccumulatedPowerSupport();

            if (!_accumulatedPowerSupported)
            {
                _errors.Add(
                    "CPUID does not report " +
                    "accumulated power support.");

                return;
            }

            _msrAccess = new PawnIoMsrAccess(cpuInfo);
            _msrReader = new MsrReader(_msrAccess);

            if (!_msrReader.IsAvailable)
            {
                _errors.Add(
                    "MSR backend is unavailable.");

                return;
            }

            if (!_msrReader.TryRead(
                    MSR_CU_MAX_PWR_ACCUMULATOR,
                    out _maxAccumulator))
            {
                _errors.Add(
                    "Unable to read CU maximum power accumulator.");

                return;
            }

            if (_maxAccumulator == 0)
            {
                _errors.Add(
                    "CU maximum power accumulator returned zero.");

                return;
            }

            // This is the only place IsAvailable is set true; any early return or exception above
            // leaves it false.
            IsAvailable = true;
        }
        catch (Exception exception)
        {
            _errors.Add(
                "Family 15h power initialization failed: " +
                exception.Message);
        }
    }

    /// <summary>
    /// When extended leaf 0x8000_0007 is not reported, both fields keep their reset values, so
    /// Initialize reports no support.
    /// </summary>
    private void DetectAccumulatedPowerSupport()
    {
        if (CpuIdReader.GetMaxExtendedFunction()
            < 0x8000_0007)
        {
            return;
        }

        CpuIdReader.CpuIdResult result =
            CpuIdReader.Read(
                unchecked((int)0x8000_0007),
                0);

        uint ecx = unchecked((uint)result.Ecx);
        uint edx = unchecked((uint)result.Edx);

        // EDX bit 12 is the flag this provider treats as accumulated-power support, and ECX is
        // kept as the sample-time ratio.
        _accumulatedPowerSupported = (edx & (1u << 12)) != 0;
        _powerSampleRatio = ecx;
    }

    public void Update(
        AmdCpuSensorSnapshot snapshot)
    {
        if (!IsAvailable ||
            _cpuInfo is null ||
            _topology is null ||
            _msrReader is null)
        {
            return;
        }

        try
        {
            float? packagePowerW =
                MeasurePackagePower();

            if (packagePowerW.HasValue)
            {
                // The ??= operator keeps a value another provider already wrote, so this provider
                // fills the field only while it is still null.
                snapshot.PackagePowerW ??=
                    packagePowerW.Value;
            }
        }
        catch (Exception exception)
        {
            _errors.Add(
                "Family 15h power update failed: " +
                exception.Message);
        }
    }

    private float? MeasurePackagePower()
    {
        if (_topology is null ||
            _msrReader is null ||
            _powerSampleRatio == 0)
        {
            return null;
        }

        // The accumulator is read once per compute unit, through that unit's primary thread.
        List<AmdLogicalProcessorInfo>
            representatives =
                GetPrimaryComputeUnitThreads();

        if (representatives.Count == 0)
        {
            return null;
        }

        Dictionary<int, PowerSample> first =
            new();

        Dictionary<int, PowerSample> second =
            new();

        foreach (
            AmdLogicalProcessorInfo processor
            in representatives)
        {
            if (TryReadSample(
                    processor.LogicalProcessorIndex,
                    out PowerSample sample))
            {
                // Readings are keyed by compute unit so the two passes can be paired; a later
                // reading for the same unit overwrites an earlier one.
                first[processor.ComputeUnitId] =
                    sample;
            }
        }

        if (first.Count == 0)
        {
            return null;
        }

        // The 10 ms gap sets the sampling window, and Update blocks for at least this long on each
        // call that gets this far.
        Thread.Sleep(10);

        foreach (
            AmdLogicalProcessorInfo processor
            in representatives)
        {
            if (TryReadSample(
                    processor.LogicalProcessorIndex,
                    out PowerSample sample))
            {
                second[processor.ComputeUnitId] =
                    sample;
            }
        }

        if (second.Count == 0)
        {
            return null;
        }

        double totalMicroWatts = 0;
        int validReadings = 0;

        // Units that failed in either pass are skipped, so the total covers only units read
        // successfully twice.
        foreach (
            KeyValuePair<
                int,
                PowerSample> entry
            in first)
        {
            int computeUnitId = entry.Key;

            if (!second.TryGetValue(
                    computeUnitId,
                    out PowerSample finalSample))
            {
                continue;
            }

            PowerSample initialSample =
                entry.Value;

            ulong accumulatorDelta =
                CalculateWrappedDelta(
                    initialSample.Accumulator,
                    finalSample.Accumulator,
                    _maxAccumulator);

            ulong ptscDelta =
                finalSample.Ptsc -
                initialSample.Ptsc;

            // A zero PTSC delta would divide by zero, so that unit is left out of the total.
            if (ptscDelta == 0)
            {
                continue;
            }

            // For example, an accumulator delta of 50,000 with ratio 40 over a PTSC delta of 1,000
            // gives 50,000 × 40 × 1000 / 1,000 = 2,000,000 µW, which becomes 2 W below.
            double computeUnitMicroWatts =
                ((double)accumulatorDelta *
                 _powerSampleRatio *
                 1000.0) / ptscDelta;

            if (double.IsNaN(computeUnitMicroWatts) ||
                double.IsInfinity(
                    computeUnitMicroWatts) ||
                computeUnitMicroWatts < 0)
            {
                continue;
            }

            totalMicroWatts += computeUnitMicroWatts;
            validReadings++;
        }

        if (validReadings == 0)
        {
            return null;
        }

        double packageWatts =
            totalMicroWatts / 1_000_000.0;

        // Totals outside (0, 1000] W are dropped, and in that case the snapshot is left untouched.
        if (packageWatts <= 0 ||
            packageWatts > 1000)
        {
            return null;
        }

        return (float)packageWatts;
    }

    private List<AmdLogicalProcessorInfo>
    GetPrimaryComputeUnitThreads()
    {
        List<AmdLogicalProcessorInfo>
            result = new();

        if (_topology is null)
        {
            return result;
        }

        foreach (
            AmdLogicalProcessorInfo processor
            in _topology.LogicalProcessors)
        {
            if (!processor
                    .IsPrimaryThreadInComputeUnit)
            {
                continue;
            }

            result.Add(processor);
        }

        return result;
    }

    private bool TryReadSample(
        int logicalProcessor,
        out PowerSample sample)
    {
        // The sample stays default whenever the method returns false.
        sample = default;

        if (_msrReader is null)
        {
            return false;
        }

        ulong accumulator = 0;
        ulong ptsc = 0;

        bool accumulatorSuccess = false;
        bool ptscSuccess = false;

        // Both MSRs are read inside one callback on the target processor, which keeps the pair
        // close in time. The captured flags carry each read's result back out of the lambda.
        bool threadSuccess =
            ThreadAffinityHelper
                .TryRunOnLogicalProcessor(
                    logicalProcessor,
                    () =>
                    {
                        accumulatorSuccess =
                            _msrReader.TryRead(
                                MSR_CU_PWR_ACCUMULATOR,
                                out accumulator);

                        ptscSuccess =
                            _msrReader.TryRead(
                                MSR_PTSC,
                                out ptsc);
                    });

        if (!threadSuccess ||
            !accumulatorSuccess ||
            !ptscSuccess)
        {
            return false;
        }

        sample = new PowerSample(
            logicalProcessor,
            accumulator,
            ptsc);

        return true;
    }

    /// <summary>
    /// Handles a single wrap of the accumulator past maximum; for example, previous 900, current
    /// 100 and maximum 1000 give 1000 - 900 + 100 = 200. More than one wrap within the window
    /// cannot be told apart from one.
    /// </summary>
    private static ulong
    CalculateWrappedDelta(
        ulong previous,
        ulong current,
        ulong maximum)
    {
        if (current >= previous)
        {
            return current - previous;
        }

        return
            maximum -
            previous +
            current;
    }

    public void Dispose()
    {
        try
        {
            // Exceptions from releasing the backend are swallowed so the remaining fields are
            // still cleared.
            _msrAccess?.Dispose();
        }
        catch
        {
        }

        _msrAccess = null;
        _msrReader = null;

        _cpuInfo = null;
        _topology = null;

        // With the references nulled and IsAvailable false, later Update calls return at once, and
        // Initialize must run again before the provider can measure.
        IsAvailable = false;
    }

    /// <summary>
    /// Holds one accumulator and PTSC reading pair taken on one logical processor.
    /// </summary>
    private readonly record struct PowerSample(
        int LogicalProcessor,
        ulong Accumulator,
        ulong Ptsc);
}
