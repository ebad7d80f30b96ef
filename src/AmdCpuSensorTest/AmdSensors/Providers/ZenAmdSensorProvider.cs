/*
 * Reads AMD Family 17h, 19h and 1Ah sensor values into an AmdCpuSensorSnapshot from three
 * backends: model-specific registers through PawnIO, SMN registers, and a RyzenAdj SMU interface.
 * Initialize resets all state, checks vendor and family, opens the backends and reads the energy
 * unit. Update then runs a fixed chain: MSR package power, bus clock and per-core counters first,
 * then SMN temperatures and SVI voltages, then RyzenAdj. Most steps assign with ??=, so a value
 * already in the snapshot is kept and later sources only fill gaps. Power and effective clock come
 * from counter deltas between calls, so the MSR-based ones appear only from the second Update.
 */
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors.Providers;

public sealed class ZenAmdSensorProvider : IAmdSensorProvider
{
    /// <summary>
    /// InitializeEnergyUnit reads MSR_PWR_UNIT once to get the joules-per-count scale. The two
    /// energy-status registers hold the running counters that UpdatePackagePower and
    /// ReadCoreCounters turn into watts.
    /// </summary>
    private const uint MSR_PWR_UNIT = 0xC0010299;
    private const uint MSR_CORE_ENERGY_STATUS = 0xC001029A;
    private const uint MSR_PACKAGE_ENERGY_STATUS = 0xC001029B;

    // Zen / Zen 2 / Zen 3 / Zen 4 / Zen 5 HW P-State status.
    private const uint MSR_HW_PSTATE_STATUS = 0xC0010293;

    // Legacy P-State status.
    private const uint MSR_PSTATE_STATUS = 0xC0010063;

    /// <summary>
    /// ReadCoreCounters reads APERF on each core and divides its delta by elapsed time to get the
    /// effective clock.
    /// </summary>
    private const uint MSR_APERF = 0xC00000E8;
    private const uint MSR_MPERF = 0xC00000E7;

    // SVI telemetry rails.
    private const uint SMN_SVI_BASE = 0x0005A000;

    /// <summary>
    /// Errors collect here across calls and are cleared only by Initialize, so a failure in every
    /// Update adds one more entry each time.
    /// </summary>
    private readonly List<string> _errors = new();

    private AmdCpuInfo? _cpuInfo;
    private AmdCpuTopology? _topology;

    private PawnIoMsrAccess? _msrAccess;
    private MsrReader? _msrReader;
    private ISmnAccess? _smnAccess;
    private ZenClockReader? _zenClockReader;
    private RyzenAdjSmuAccess? _ryzenAdj;

    /// <summary>
    /// Joules per energy-counter unit. It stays zero when MSR access or the unit read fails, and
    /// every power path checks for a positive value before using it.
    /// </summary>
    private double _energyUnitJ;
    private ulong _previousPackageEnergy;
    /// <summary>
    /// Environment.TickCount64 in milliseconds at the last package read. Zero means no baseline
    /// yet, so the first read only stores the counter.
    /// </summary>
    private long _previousPackageTimestamp;
    /// <summary>
    /// Last raw counters and timestamp per core id, used for the next delta. An entry is written
    /// only when the pinned read succeeded.
    /// </summary>
    private readonly Dictionary<int, CoreCounterSample> _previousCoreSamples = new();
    private List<float?> _latestCcdTemperatures = new();

    public string Name => "AMD Zen / Family 17h-1Ah";

    public bool IsAvailable { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    /// <summary>
    /// Can be called again on the same instance: every field and cached sample is reset first, so
    /// no delta is taken across two initializations. Failures are recorded in Errors and never
    /// thrown, and IsAvailable stays false unless a backend opens.
    /// </summary>
    public void Initialize(AmdCpuInfo cpuInfo)
    {
        _errors.Clear();
        _ryzenAdj = null;

        IsAvailable = false;

        _cpuInfo = null;
        _topology = null;
        _msrReader = null;
        _msrAccess = null;
        _smnAccess = null;
        _zenClockReader = null;

        _energyUnitJ = 0;
        _previousPackageEnergy = 0;
        _previousPackageTimestamp = 0;
        _latestCcdTemperatures.Clear();
        _previousCoreSamples.Clear();

        // A non-AMD or unsupported CPU returns before _cpuInfo is set. That leaves _cpuInfo null,
        // which keeps Update and AttachSmnAccess from ever enabling the provider.
        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (!IsSupportedFamily(cpuInfo.Family))
        {
            _errors.Add($"AMD Family {cpuInfo.Family:X}h " +
                        $"is not supported by Zen provider.");

            return;
        }

        try
        {
            _cpuInfo = cpuInfo;
            _topology = AmdCpuTopology.Detect(cpuInfo);

            _msrAccess =
                new PawnIoMsrAccess(cpuInfo);

            _msrReader =
                new MsrReader(_msrAccess);

            _zenClockReader = new ZenClockReader(cpuInfo, _msrReader);

            _smnAccess =
                new PawnIoSmnAccess(cpuInfo);

            _ryzenAdj =
                new RyzenAdjSmuAccess();

            // This must run after _msrReader is created, because it reads MSR_PWR_UNIT through it.
            // Without it _energyUnitJ stays zero and no MSR power is reported.
            InitializeEnergyUnit();

            // One usable backend is enough. Each Update step checks its own backend, so the steps
            // whose backend failed simply return.
            IsAvailable =
                _msrReader.IsAvailable ||
                _smnAccess.IsAvailable ||
                _ryzenAdj.IsAvailable;

            if (!IsAvailable)
            {
                _errors.Add(
                    "Neither MSR, SMN nor RyzenAdj backend is available.");
            }
        }
        catch (Exception ex)
        {
            _errors.Add(
                "Zen provider initialization failed: " +
                ex.Message);
        }
    }

    /// <summary>
    /// Puts another SMN backend in place of the PawnIO one that Initialize opened; after a
    /// successful Initialize the provider is then available when that backend is.
    /// </summary>
    internal void AttachSmnAccess(ISmnAccess smnAccess)
    {
        _smnAccess = smnAccess;
        // The |= only ever raises IsAvailable, so attaching a backend that is not available leaves
        // MSR or RyzenAdj availability as it was.
        IsAvailable |= _cpuInfo is not null && smnAccess.IsAvailable;
    }

    /// <summary>
    /// The step order sets source priority: the ??= writes keep the first value found, so MSR
    /// results beat SMN results, and both beat RyzenAdj. An exception in one step skips all later
    /// steps for this call and is logged in Errors.
    /// </summary>
    public void Update(AmdCpuSensorSnapshot snapshot)
    {
        if (!IsAvailable ||
            _cpuInfo is null)
        {
            return;
        }

        try
        {
            UpdatePackagePower(snapshot);
            UpdateBusClock(snapshot);
            UpdatePerCoreData(snapshot);
            UpdateSmnSensors(snapshot);
            UpdateSviVoltages(snapshot);
            UpdateRyzenAdjSensors(snapshot);
        }
        catch (Exception ex)
        {
            _errors.Add(
                "Zen provider update failed: " +
                ex.Message);
        }
    }

    private void UpdateRyzenAdjSensors(AmdCpuSensorSnapshot snapshot)
    {
        if (_ryzenAdj is null ||
            !_ryzenAdj.IsAvailable ||
            _cpuInfo is null)
        {
            return;
        }

        // A Tctl value from the SMU fills Tctl, Tdie and package temperature only if the SMN path
        // left them empty. Package temperature prefers the offset-corrected Tdie.
        if (_ryzenAdj.TryGetTctlValue(out float tctlRyzenAdj) &&
            IsReasonableTemperature(tctlRyzenAdj))
        {
            snapshot.TctlTemperatureC ??= tctlRyzenAdj;

            float? tdieFromRyzenAdj =
                GetTdieTemperature(
                    tctlRyzenAdj,
                    _cpuInfo.Name);

            if (tdieFromRyzenAdj.HasValue &&
                IsReasonableTemperature(
                    tdieFromRyzenAdj.Value))
            {
                snapshot.TdieTemperatureC ??=
                    tdieFromRyzenAdj.Value;
            }

            snapshot.PackageTemperatureC ??=
                tdieFromRyzenAdj ?? tctlRyzenAdj;
        }

        if (_ryzenAdj.TryGetFclk(out float fclkRyzenAdj) &&
            IsReasonableClock(fclkRyzenAdj))
        {
            snapshot.FclkMHz ??= fclkRyzenAdj;
        }

        if (_ryzenAdj.TryGetMemClock(out float memClockRyzenAdj) &&
            IsReasonableClock(memClockRyzenAdj))
        {
            snapshot.MemoryClockMHz ??= memClockRyzenAdj;
        }

        // A zero limit is rejected so the percentage below never divides by zero.
        if (_ryzenAdj.TryGetTctlLimit(out float thermalLimitRyzenAdj) &&
            IsReasonableTemperature(thermalLimitRyzenAdj) &&
            thermalLimitRyzenAdj > 0)
        {
            snapshot.ThermalLimitC ??= thermalLimitRyzenAdj;
        }

        // This uses whatever Tctl and limit the snapshot now holds, which may come from the SMN
        // read rather than RyzenAdj. For example 72 °C against a 90 °C limit gives 80 %. Results
        // above 1000 % are dropped.
        if (snapshot.TctlTemperatureC is float t &&
            snapshot.ThermalLimitC is float l &&
            l > 0)
        {
            float thermalPercent = t / l * 100f;

            if (IsReasonablePercent(thermalPercent))
            {
                snapshot.ThermalLimitPercent ??= thermalPercent;
            }
        }

        if (_ryzenAdj.TryGetSocketPower(out float socketPowerW) &&
            IsReasonablePower(socketPowerW))
        {
            snapshot.PackagePowerW ??= socketPowerW;
        }

        if (_ryzenAdj.TryGetSocPower(out float socPowerW) &&
            IsReasonablePower(socPowerW))
        {
            snapshot.SocPowerW ??= socPowerW;
        }

        if (_ryzenAdj.TryGetSocVoltage(out float socVoltageV) &&
            IsReasonableVoltage(socVoltageV))
        {
            snapshot.SocVoltageV ??= socVoltageV;
        }

        float? pptPowerW = null;

        float? pptLimitW = null;

        // The fast PPT reading is preferred and STAPM is used only when fast is missing or out of
        // range. The limit is chosen the same way but on its own, so power and limit can come from
        // different sources.
        if (_ryzenAdj.TryGetFastValue(out float fastPptW) &&
            IsReasonablePower(fastPptW))
        {
            pptPowerW = fastPptW;
        }
        else if (_ryzenAdj.TryGetStapmValue(out float stapmPptW) &&
                 IsReasonablePower(stapmPptW))
        {
            pptPowerW = stapmPptW;
        }

        if (_ryzenAdj.TryGetFastLimit(out float fastPptLimitW) &&
            IsReasonablePower(fastPptLimitW) &&
            fastPptLimitW > 0)
        {
            pptLimitW = fastPptLimitW;
        }
        else if (_ryzenAdj.TryGetStapmLimit(out float stapmPptLimitW) &&
                 IsReasonablePower(stapmPptLimitW) &&
                 stapmPptLimitW > 0)
        {
            pptLimitW = stapmPptLimitW;
        }

        if (pptPowerW is not null)
        {
            snapshot.PptPowerW ??= pptPowerW.Value;
        }

        if (pptLimitW is not null)
        {
            snapshot.PptLimitW ??= pptLimitW.Value;
        }

        // PPT, TDC and EDC percentages follow the same pattern as the thermal one: value over
        // limit times 100, only when both exist and the limit is positive. For example 45 W over
        // 60 W gives 75 %.
        if (snapshot.PptPowerW is float pptP &&
            snapshot.PptLimitW is float pptL &&
            pptL > 0)
        {
            float pptPercent = pptP / pptL * 100f;

            if (IsReasonablePercent(pptPercent))
            {
                snapshot.PptPercent ??= pptPercent;
            }
        }

        if (_ryzenAdj.TryGetTdcValue(out float tdcCurrentA) &&
            IsReasonableCurrent(tdcCurrentA))
        {
            snapshot.TdcCurrentA ??= tdcCurrentA;
        }

        if (_ryzenAdj.TryGetTdcLimit(out float tdcLimitA) &&
            IsReasonableCurrent(tdcLimitA) &&
            tdcLimitA > 0)
        {
            snapshot.TdcLimitA ??= tdcLimitA;
        }

        if (snapshot.TdcCurrentA is float t2 &&
            snapshot.TdcLimitA is float l2 &&
            l2 > 0)
        {
            float tdcPercent = t2 / l2 * 100f;

            if (IsReasonablePercent(tdcPercent))
            {
                snapshot.TdcPercent ??= tdcPercent;
            }
        }

        if (_ryzenAdj.TryGetEdcValue(out float edcCurrentA) &&
            IsReasonableCurrent(edcCurrentA))
        {
            snapshot.EdcCurrentA ??=
                edcCurrentA;
        }

        if (_ryzenAdj.TryGetEdcLimit(out float edcLimitA) &&
            IsReasonableCurrent(edcLimitA) &&
            edcLimitA > 0)
        {
            snapshot.EdcLimitA ??=
                edcLimitA;
        }

        if (snapshot.EdcCurrentA is float t3 &&
            snapshot.EdcLimitA is float l3 && l3 > 0)
        {
            float edcPercent = t3 / l3 * 100f;

            if (IsReasonablePercent(edcPercent))
            {
                snapshot.EdcPercent ??= edcPercent;
            }
        }

        UpdateRyzenAdjPerCoreSensors(snapshot);
    }

    /// <summary>
    /// Per-core SMU values fill only the entries the MSR path left null. The list length follows
    /// the topology core count, or the CPU info count when there is no topology, and is never below
    /// 1.
    /// </summary>
    private void UpdateRyzenAdjPerCoreSensors(AmdCpuSensorSnapshot snapshot)
    {
        if (_ryzenAdj is null ||
            !_ryzenAdj.IsAvailable ||
            _cpuInfo is null)
        {
            return;
        }

        int coreCount = Math.Max(
            1,
            _topology?.PhysicalCoreCount ??
            _cpuInfo.PhysicalCoreCount);

        // These lists are resized to the same count the MSR path uses when topology exists, so
        // indexes line up between the two sources.
        EnsureListSize(
            snapshot.CoreClocksMHz,
            coreCount);

        EnsureListSize(
            snapshot.CorePowersW,
            coreCount);

        EnsureListSize(
            snapshot.CoreTemperaturesC,
            coreCount);

        EnsureListSize(
            snapshot.CoreVidsV,
            coreCount);

        for (int core = 0; core < coreCount; core++)
        {
            if (_ryzenAdj.TryGetCoreClock(core, out float clockMHz) &&
                IsReasonableClock(clockMHz))
            {
                snapshot.CoreClocksMHz[core] ??= clockMHz;
            }

            if (_ryzenAdj.TryGetCorePower(core, out float powerW) &&
                IsReasonableCorePower(powerW))
            {
                snapshot.CorePowersW[core] ??= powerW;
            }

            if (_ryzenAdj.TryGetCoreTemperature(core, out float temperatureC) &&
                IsReasonableTemperature(temperatureC))
            {
                snapshot.CoreTemperaturesC[core] ??= temperatureC;
            }

            if (_ryzenAdj.TryGetCoreVoltage(core, out float voltageV) &&
                IsReasonableVoltage(voltageV))
            {
                snapshot.CoreVidsV[core] ??= voltageV;
            }
        }

        // The aggregates are recomputed here because RyzenAdj may have filled core power or VID
        // entries that the MSR path left empty.
        UpdateCoreAggregates(snapshot);

        // When SVI telemetry gave no core voltage, the average of the per-core voltages stands in
        // for it. For example 1.10 V and 1.20 V give 1.15 V.
        if (snapshot.CoreVoltageV is null)
        {
            float voltageSum = 0;
            int validVoltages = 0;

            foreach (float? voltage in snapshot.CoreVidsV)
            {
                if (voltage is not null)
                {
                    voltageSum += voltage.Value;
                    validVoltages++;
                }
            }

            if (validVoltages > 0)
            {
                snapshot.CoreVoltageV = voltageSum / validVoltages;
            }
        }
    }

    /// <summary>
    /// Currents are accepted from 0 to 2000 A. NaN and infinities are rejected.
    /// </summary>
    private static bool IsReasonableCurrent(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 2000f;
    }

    /// <summary>
    /// The wide 0–1000 % range keeps readings above a limit while still dropping garbage ratios.
    /// </summary>
    private static bool IsReasonablePercent(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1000f;
    }

    private void UpdateBusClock(AmdCpuSensorSnapshot snapshot)
    {
        if (_zenClockReader == null ||
            !_zenClockReader.IsAvailable)
        {
            return;
        }

        if (_zenClockReader.TryGetBusClockMHz(out float busClockMHz))
        {
            snapshot.BusClockMHz ??= busClockMHz;
        }
    }

    /// <summary>
    /// Bits 8–12 of the power-unit register give an exponent n, and one energy count is 1/2^n
    /// joules. For example n = 16 gives 1/65536 J, about 15.3 µJ. The 5-bit mask keeps the shift at
    /// 31 or less.
    /// </summary>
    private void InitializeEnergyUnit()
    {
        if (_msrReader is null || !_msrReader.IsAvailable)
        {
            return;
        }

        if (!_msrReader.TryRead(
                MSR_PWR_UNIT,
                out ulong powerUnits))
        {
            return;
        }

        int energyStatusUnits =
            (int)((powerUnits >> 8) & 0x1F);

        _energyUnitJ =
            1.0 / (1UL << energyStatusUnits);
    }

    /// <summary>
    /// The first call only stores the counter and time. Later calls turn the counter delta into
    /// joules and divide by elapsed seconds. For example 655360 units at 1/65536 J is 10 J, and
    /// over 500 ms that gives 20 W. Results outside 0–2000 W are dropped.
    /// </summary>
    private void UpdatePackagePower(AmdCpuSensorSnapshot snapshot)
    {
        if (_msrReader is null ||
            !_msrReader.IsAvailable ||
            _cpuInfo is null ||
            _energyUnitJ <= 0)
        {
            return;
        }

        if (!_msrReader.TryRead(MSR_PACKAGE_ENERGY_STATUS, out ulong energy))
        {
            return;
        }

        long now = Environment.TickCount64;

        // The delta is skipped when no time has passed, which avoids a division by zero. The
        // counter and time are stored in every case so the next call has a baseline.
        if (_previousPackageTimestamp != 0)
        {
            long deltaMilliseconds =
                now - _previousPackageTimestamp;

            if (deltaMilliseconds > 0)
            {
                bool sixtyFourBitCounter =
                    Uses64BitEnergyCounter(
                        _cpuInfo.Family,
                        _cpuInfo.Model);

                ulong deltaEnergyUnits =
                    GetEnergyCounterDelta(
                        energy,
                        _previousPackageEnergy,
                        sixtyFourBitCounter);

                double deltaEnergyJ =
                    deltaEnergyUnits * _energyUnitJ;

                double deltaSeconds =
                    deltaMilliseconds / 1000.0;

                double powerW =
                    deltaEnergyJ / deltaSeconds;

                if (IsReasonablePower(powerW))
                {
                    snapshot.PackagePowerW ??=
                        (float)powerW;
                }
            }
        }

        _previousPackageEnergy = energy;

        _previousPackageTimestamp = now;
    }

    /// <summary>
    /// Each physical core is read once, through its primary thread, so SMT siblings do not repeat
    /// the MSR reads. Logical processors whose core id falls outside the list size are skipped.
    /// </summary>
    private void UpdatePerCoreData(AmdCpuSensorSnapshot snapshot)
    {
        if (_msrReader is null ||
            !_msrReader.IsAvailable ||
            _topology is null)
        {
            return;
        }

        int coreCount =
            Math.Max(
                1,
                _topology.PhysicalCoreCount);

        EnsureListSize(
            snapshot.CoreClocksMHz,
            coreCount);

        EnsureListSize(
            snapshot.CoreEffectiveClocksMHz,
            coreCount);

        EnsureListSize(
            snapshot.CorePowersW,
            coreCount);

        EnsureListSize(
            snapshot.CoreVidsV,
            coreCount);

        foreach (
            AmdLogicalProcessorInfo logicalProcessor in
            _topology.LogicalProcessors)
        {
            if (!logicalProcessor.IsPrimaryThreadInCore)
            {
                continue;
            }

            int coreId =
                logicalProcessor.CoreId;

            if (coreId < 0 || coreId >= coreCount)
            {
                continue;
            }

            ReadCoreCounters(
                logicalProcessor.LogicalProcessorIndex,
                coreId,
                snapshot);
        }
    }

    /// <summary>
    /// All four MSRs are read inside the callback that runs pinned to the given logical processor,
    /// so the values come from that core's registers. If pinning fails the method returns without
    /// writing the snapshot or updating the stored sample.
    /// </summary>
    private void ReadCoreCounters(int logicalProcessor, int coreId, AmdCpuSensorSnapshot snapshot)
    {
        if (_msrReader is null ||
            _cpuInfo is null)
        {
            return;
        }

        ulong aperf = 0;
        ulong mperf = 0;
        ulong hwPstate = 0;
        ulong coreEnergy = 0;

        bool aperfOk = false;
        bool mperfOk = false;
        bool pstateOk = false;
        bool energyOk = false;

        bool pinned =
            ThreadAffinityHelper.TryRunOnLogicalProcessor(
                logicalProcessor,
                () =>
                {
                    aperfOk =
                        _msrReader.TryRead(
                            MSR_APERF,
                            out aperf);

                    mperfOk =
                        _msrReader.TryRead(
                            MSR_MPERF,
                            out mperf);

                    pstateOk =
                        _msrReader.TryRead(
                            MSR_HW_PSTATE_STATUS,
                            out hwPstate);

                    energyOk =
                        _msrReader.TryRead(
                            MSR_CORE_ENERGY_STATUS,
                            out coreEnergy);
                });

        if (!pinned)
        {
            return;
        }

        // Unlike the RyzenAdj path, the P-state clock and VID are assigned directly. They replace
        // earlier values in that core's slot.
        if (pstateOk)
        {
            float? clockMHz =
                DecodeZenClockMHz(
                    hwPstate,
                    _cpuInfo.Family,
                    _cpuInfo.Model);

            if (clockMHz.HasValue)
            {
                snapshot.CoreClocksMHz[coreId] =
                    clockMHz.Value;
            }

            // The VID sits in bits 14–21 of the HW P-state status. DecodeCoreVid maps it linearly,
            // for example 64 gives 1.55 − 0.4 = 1.15 V.
            uint vid =
                (uint)((hwPstate >> 14) & 0xFF);

            float? voltageV = DecodeCoreVid(vid);
            if (voltageV.HasValue)
            {
                snapshot.CoreVidsV[coreId] =
                    voltageV.Value;
            }
        }

        // DateTime ticks are 100 ns units, giving finer per-core intervals than the millisecond
        // clock used for package power.
        long now =
            DateTime.UtcNow.Ticks;

        if (_previousCoreSamples.TryGetValue(coreId, out CoreCounterSample previous))
        {
            double seconds =
                TimeSpan.FromTicks(
                        now - previous.Timestamp)
                    .TotalSeconds;

            if (seconds > 0)
            {
                if (aperfOk)
                {
                    ulong aperfDelta = aperf - previous.Aperf;

                    // APERF counts per microsecond equal MHz. For example 2,000,000,000 counts
                    // over 0.5 s is 4000 MHz. A zero delta, or one of 20 billion or more, is not
                    // reported.
                    if (aperfDelta > 0 &&
                        aperfDelta < 20_000_000_000UL)
                    {
                        double effectiveClockMHz =
                            aperfDelta /
                            (seconds * 1_000_000.0);

                        if (IsReasonableClock(
                                effectiveClockMHz))
                        {
                            snapshot
                                .CoreEffectiveClocksMHz[coreId] =
                                (float)effectiveClockMHz;
                        }
                    }
                }

                if (energyOk &&
                    _energyUnitJ > 0)
                {
                    bool sixtyFourBitCounter =
                        Uses64BitEnergyCounter(
                            _cpuInfo.Family,
                            _cpuInfo.Model);

                    ulong energyDelta =
                        GetEnergyCounterDelta(
                            coreEnergy,
                            previous.Energy,
                            sixtyFourBitCounter);

                    // This is the same joules-per-second calculation as package power, but the
                    // range check for one core is 0–500 W.
                    double powerW =
                        energyDelta *
                        _energyUnitJ /
                        seconds;

                    if (IsReasonableCorePower(powerW))
                    {
                        snapshot.CorePowersW[coreId] =
                            (float)powerW;
                    }
                }
            }
        }

        // The sample is stored even when some reads failed, with zeros in the failed fields, and
        // becomes the baseline for the next call.
        _previousCoreSamples[coreId] =
            new CoreCounterSample(
                aperf,
                mperf,
                coreEnergy,
                now);

        // Aggregates are recomputed after every core, so the values left once the last core is
        // read cover all cores.
        UpdateCoreAggregates(snapshot);
    }

    /// <summary>
    /// Only these family and model ranges are treated as having 64-bit energy counters. Every other
    /// supported CPU uses the low 32 bits with wrap handling.
    /// </summary>
    private static bool Uses64BitEnergyCounter(int family, int model)
    {
        if (family == 0x19)
        {
            return
                (model >= 0x10 && model <= 0x1F) ||
                (model >= 0x90 && model <= 0x9F) ||
                (model >= 0xA0 && model <= 0xAF);
        }

        return family == 0x1A &&
               model >= 0x00 &&
               model <= 0x1F;
    }

    /// <summary>
    /// For families 17h and 19h the clock is FID / DID × 200 MHz, with FID in bits 0–7 and DID in
    /// bits 8–13. For example FID 136 and DID 8 give 3400 MHz. A zero FID or DID returns null, so
    /// no division by zero occurs.
    /// </summary>
    internal static float? DecodeZenClockMHz(ulong hwPstate, int family, int model)
    {
        switch (family)
        {
            case 0x17:
            case 0x19:
            {
                uint fid = (uint)(hwPstate & 0xFF);
                uint did = (uint)((hwPstate >> 8) & 0x3F);

                if (fid == 0 || did == 0)
                {
                    return null;
                }

                double clock = ((double)fid / did) * 200.0;

                return IsReasonableClock(clock) ? (float?)clock : null;
            }

            // Listed Family 1Ah models carry a 12-bit FID with no divider. Other 1Ah models, and
            // any other family, fall through to null.
            case 0x1A when
                model is >= 0x00 and <= 0x0F ||
                model is >= 0x10 and <= 0x1F ||
                model is >= 0x20 and <= 0x2F ||
                model is >= 0x40 and <= 0x4F ||
                model is >= 0x60 and <= 0x63 ||
                model is >= 0x68 and <= 0x6F:
            {
                uint cpuFid = (uint)(hwPstate & 0xFFF);

                if (cpuFid == 0)
                {
                    return null;
                }

                // 5 MHz per FID unit.
                double clock = cpuFid * 5.0;

                return IsReasonableClock(clock)
                    ? (float)clock
                    : null;
            }

            default:
                return null;
        }
    }

    private static float? DecodeCoreVid(uint vid)
    {
        float voltage = 1.55f - (0.00625f * vid);

        return IsReasonableVoltage(voltage) ? voltage : null;
    }

    /// <summary>
    /// Core power is the sum of the known per-core powers, while VID and effective clock are
    /// averages. Null entries are skipped. A total with no valid entries is left as it was rather
    /// than cleared.
    /// </summary>
    private static void UpdateCoreAggregates(AmdCpuSensorSnapshot snapshot)
    {
        float powerSum = 0;

        int powerCount = 0;

        foreach (float? power in snapshot.CorePowersW)
        {
            if (power is not null)
            {
                powerSum += power.Value;
                powerCount++;
            }
        }

        if (powerCount > 0)
        {
            snapshot.CorePowerW = powerSum;
        }

        float voltageSum = 0;

        int voltageCount = 0;

        foreach (float? vid in snapshot.CoreVidsV)
        {
            if (vid is not null)
            {
                voltageSum += vid.Value;
                voltageCount++;
            }
        }

        if (voltageCount > 0)
        {
            snapshot.CoreVidV =
                voltageSum / voltageCount;
        }

        float clockSum = 0;

        int clockCount = 0;

        foreach (float? clock in snapshot.CoreEffectiveClocksMHz)
        {
            if (clock is not null)
            {
                clockSum += clock.Value;
                clockCount++;
            }
        }

        if (clockCount > 0)
        {
            snapshot.EffectiveClockMHz =
                clockSum / clockCount;
        }
    }

    private static bool IsReasonableCorePower(double value)
    {
        return !double.IsNaN(value) &&
               !double.IsInfinity(value) &&
               value >= 0.0 &&
               value <= 500.0;
    }

    /// <summary>
    /// Temperatures are read only when ZenSmnRegisterMap has an entry for this family and model.
    /// Otherwise the SMN temperature step does nothing, and SVI voltages are handled separately.
    /// </summary>
    private void UpdateSmnSensors(AmdCpuSensorSnapshot snapshot)
    {
        if (_smnAccess is null ||
            !_smnAccess.IsAvailable ||
            _cpuInfo is null)
        {
            return;
        }

        if (!ZenSmnRegisterMap.TryGet(
                _cpuInfo.Family,
                _cpuInfo.Model,
                out ZenSmnRegisterMap? map) ||
            map is null)
        {
            return;
        }

        UpdateTctlTdie(snapshot, map);

        UpdateCcdTemperatures(snapshot, map);
    }

    private void UpdateTctlTdie(AmdCpuSensorSnapshot snapshot, ZenSmnRegisterMap map)
    {
        if (_smnAccess is null ||
            _cpuInfo is null ||
            map.TctlRegister is null)
        {
            return;
        }

        if (!_smnAccess.TryRead(map.TctlRegister.Value,out uint raw))
        {
            return;
        }

        // A raw value of 0 or all ones is treated as no reading. The temperature is an 11-bit
        // field in bits 21–31 at 0.125 °C per step, so 720 gives 90 °C.
        if (raw == 0 || raw == 0xFFFFFFFF)
        {
            return;
        }

        uint rawTemperature =
            (raw >> 21) & 0x7FF;

        if (rawTemperature == 0)
        {
            return;
        }

        float tctl =
            rawTemperature * 0.125f;

        if (!IsReasonableTemperature(tctl))
        {
            return;
        }

        float? tdie = GetTdieTemperature(tctl, _cpuInfo.Name);

        snapshot.TctlTemperatureC ??= tctl;

        if (tdie is not null && IsReasonableTemperature(tdie.Value))
        {
            snapshot.TdieTemperatureC ??= tdie.Value;
        }

        snapshot.PackageTemperatureC ??=
            tdie ?? tctl;
    }

    /// <summary>
    /// For 32-bit counters only the low halves are subtracted in unsigned 32-bit arithmetic, which
    /// survives one wrap. For example 0xFFFFFF00 to 0x00000100 yields 0x200, or 512 units. The
    /// 64-bit case is a plain ulong subtraction.
    /// </summary>
    private static ulong GetEnergyCounterDelta(ulong current, ulong previous, bool is64Bit)
    {
        if (is64Bit)
        {
            return current - previous;
        }

        uint currentLow =
            (uint)(current & 0xFFFFFFFF);

        uint previousLow =
            (uint)(previous & 0xFFFFFFFF);

        return unchecked(currentLow - previousLow);
    }

    /// <summary>
    /// Known models whose name contains a listed substring get a fixed offset subtracted from Tctl.
    /// For example a 2700X at 70 °C Tctl gives 60 °C. Any other name, or an empty one, returns Tctl
    /// unchanged.
    /// </summary>
    private static float? GetTdieTemperature(float tctl, string cpuName)
    {
        if (string.IsNullOrWhiteSpace(cpuName))
        {
            return tctl;
        }

        // Tctl offset for first-generation Ryzen models.
        if (cpuName.Contains("1600X", StringComparison.OrdinalIgnoreCase) ||
            cpuName.Contains("1700X", StringComparison.OrdinalIgnoreCase) ||
            cpuName.Contains("1800X", StringComparison.OrdinalIgnoreCase))
        {
            return tctl - 20.0f;
        }

        if (cpuName.Contains("Threadripper 19", StringComparison.OrdinalIgnoreCase) ||
            cpuName.Contains("Threadripper 29", StringComparison.OrdinalIgnoreCase))
        {
            return tctl - 27.0f;
        }

        if (cpuName.Contains("2700X", StringComparison.OrdinalIgnoreCase))
        {
            return tctl - 10.0f;
        }

        return tctl;
    }

    private void UpdateCcdTemperatures(AmdCpuSensorSnapshot snapshot, ZenSmnRegisterMap map)
    {
        if (_smnAccess is null ||
            !_smnAccess.IsAvailable ||
            map.CcdTemperatureRegisters.Count == 0)
        {
            return;
        }

        // A failed or invalid read adds null instead of skipping, so each list position matches
        // its register in CcdTemperatureRegisters.
        var values = new List<float?>();

        foreach (uint smnAddress in map.CcdTemperatureRegisters)
        {
            if (!_smnAccess.TryRead(smnAddress, out uint raw))
            {
                values.Add(null);
                continue;
            }

            if (raw == 0 || raw == 0xFFFFFFFF)
            {
                values.Add(null);
                continue;
            }

            // The valid-bit test runs only when the map asks for it and gives a non-zero mask, so
            // a zero mask never rejects every reading.
            if (map.CcdRequiresValidBit &&
                map.CcdValidMask != 0 &&
                (raw & map.CcdValidMask) == 0)
            {
                values.Add(null);
                continue;
            }

            // The low 12 bits give the temperature. For example 2840 × 125 − 305000 = 50000, and
            // divided by 1000 that is 50 °C.
            uint rawTemperature = raw & 0x0FFF;

            if (rawTemperature == 0)
            {
                values.Add(null);
                continue;
            }

            // Temperature[°C] = (raw * 125 - 305000) / 1000
            float temperatureC =
                (rawTemperature * 125f - 305000f) / 1000f;

            if (!IsReasonableCcdTemperature(temperatureC))
            {
                values.Add(null);
                continue;
            }

            values.Add(temperatureC);
        }

        _latestCcdTemperatures = values;

        // The CCD list, average and max are overwritten rather than filled with ??=, so they
        // always reflect this read. With no valid CCD both aggregates are set to null.
        snapshot.CcdTemperaturesC.Clear();

        foreach (float? value in values)
        {
            snapshot.CcdTemperaturesC.Add(value);
        }

        float sum = 0;

        // Starting at float.MinValue means the first valid reading always becomes the max.
        float max = float.MinValue;

        int count = 0;

        foreach (float? value in values)
        {
            if (value is null)
            {
                continue;
            }

            float temperature = value.Value;

            sum += temperature;

            if (temperature > max)
            {
                max = temperature;
            }

            count++;
        }

        if (count > 0)
        {
            snapshot.CcdAverageTemperatureC = sum / count;
            snapshot.CcdMaxTemperatureC = max;
        }
        else
        {
            snapshot.CcdAverageTemperatureC = null;
            snapshot.CcdMaxTemperatureC = null;
        }
    }

    /// <summary>
    /// The core and SoC telemetry registers sit at different offsets from SMN_SVI_BASE depending on
    /// family and model. Any combination not listed returns without reading anything.
    /// </summary>
    private void UpdateSviVoltages(AmdCpuSensorSnapshot snapshot)
    {
        if (_smnAccess is null ||
            !_smnAccess.IsAvailable ||
            _cpuInfo is null)
        {
            return;
        }

        bool supported = true;

        uint coreTfn;
        uint socTfn;

        if (_cpuInfo.Family == 0x17)
        {
            int model = _cpuInfo.Model;

            if (model is >= 0x70 and <= 0x7F)
            {
                coreTfn = SMN_SVI_BASE + 0x010;
                socTfn = SMN_SVI_BASE + 0x00C;
            }
            else if (model is >= 0x00 and <= 0x1F)
            {
                coreTfn = SMN_SVI_BASE + 0x00C;
                socTfn = SMN_SVI_BASE + 0x010;
            }
            else if (model == 0x31)
            {
                coreTfn = SMN_SVI_BASE + 0x014;
                socTfn = SMN_SVI_BASE + 0x010;
            }
            else
            {
                supported = false;
                coreTfn = 0;
                socTfn = 0;
            }
        }
        else if (_cpuInfo.Family == 0x19)
        {
            switch (_cpuInfo.Model)
            {
                case 0x21:
                    coreTfn = SMN_SVI_BASE + 0x010;
                    socTfn = SMN_SVI_BASE + 0x00C;
                    break;

                case 0x44:
                case 0x61:
                default:
                    supported = false;
                    coreTfn = 0;
                    socTfn = 0;
                    break;
            }
        }
        else
        {
            supported = false;
            coreTfn = 0;
            socTfn = 0;
        }

        if (!supported)
        {
            return;
        }

        if (!_smnAccess.TryRead(SMN_SVI_BASE + 0x008, out uint cfg))
        {
            return;
        }

        // A clear bit 0 or bit 1 in the config word is taken as core or SoC telemetry being
        // enabled.
        bool coreTelemetryEnabled = (cfg & (1u << 0)) == 0;

        bool socTelemetryEnabled = (cfg & (1u << 1)) == 0;

        bool coreOk =
            _smnAccess.TryRead(coreTfn, out uint coreRaw);

        bool socOk =
            _smnAccess.TryRead(socTfn, out uint socRaw);

        // Core rail.
        if (coreTelemetryEnabled && coreOk)
        {
            float? voltage = DecodeSviVoltage(coreRaw);

            if (voltage is not null)
            {
                snapshot.CoreVoltageV ??= voltage.Value;
            }
        }

        // In the patterns, and binds tighter than or, so the SoC rail is also read for models 11h,
        // 31h and 70h–7Fh of Family 17h, and 21h of Family 19h, even when bit 1 is set. Outside
        // the patterns, && binds tighter than ||.
        bool hasSocTelemetry =
            socTelemetryEnabled ||
            _cpuInfo.Family == 0x17 &&
            _cpuInfo.Model is 0x11 or 0x31 or >= 0x70 and <= 0x7F ||
            _cpuInfo.Family == 0x19 &&
            _cpuInfo.Model is 0x21;

        // SoC rail.
        if (hasSocTelemetry && socOk)
        {
            float? voltage =
                DecodeSviVoltage(socRaw);

            if (voltage is not null)
            {
                snapshot.SocVoltageV ??= voltage.Value;
            }
        }
    }

    /// <summary>
    /// Bits 16–23 hold the voltage code, mapped as 1.55 − 0.00625 × code. For example 80 gives 1.05
    /// V. Codes from 0xF8 up would give 0 V or less, so they return null.
    /// </summary>
    private static float? DecodeSviVoltage(uint telemetry)
    {
        uint voltageData =
            (telemetry >> 16) & 0xFF;

        if (voltageData >= 0xF8)
        {
            return null;
        }

        float voltage =
            1.55f - (0.00625f * voltageData);

        return IsReasonableVoltage(voltage)
            ? voltage
            : null;
    }

    /// <summary>
    /// Voltages from 0.10 to 2.00 V are accepted. This bound also drops VID and SVI codes that
    /// decode to nearly zero volts.
    /// </summary>
    private static bool IsReasonableVoltage(float value)
    {
        return !float.IsNaN(value) &&
               !float.IsInfinity(value) &&
               value >= 0.10f &&
               value <= 2.00f;
    }

    private static bool IsReasonableTemperature(float value)
    {
        return !float.IsNaN(value) &&
               !float.IsInfinity(value) &&
               value >= -50.0f &&
               value <= 150.0f;
    }

    /// <summary>
    /// The CCD check uses open bounds and a lower upper bound than IsReasonableTemperature, so 125
    /// °C is rejected here.
    /// </summary>
    private static bool IsReasonableCcdTemperature(float value)
    {
        return !float.IsNaN(value) &&
               !float.IsInfinity(value) &&
               value > -50.0f &&
               value < 125.0f;
    }
    private static bool IsSupportedFamily(int family)
    {
        return family is
            0x17 or
            0x19 or
            0x1A;
    }

    private static bool IsReasonablePower(double value)
    {
        return !double.IsNaN(value) &&
               !double.IsInfinity(value) &&
               value >= 0.0 &&
               value <= 2000.0;
    }

    /// <summary>
    /// Clocks from 100 to 10000 MHz are accepted. This check drops zero or unrealistic clocks from
    /// P-state decoding, APERF deltas and RyzenAdj.
    /// </summary>
    private static bool IsReasonableClock(double value)
    {
        return !double.IsNaN(value) &&
               !double.IsInfinity(value) &&
               value >= 100.0 &&
               value <= 10000.0;
    }

    /// <summary>
    /// Pads the list with nulls or trims it to exactly size entries. For example 6 entries with
    /// size 8 gain two nulls, and 10 entries lose indexes 8 and 9.
    /// </summary>
    private static void EnsureListSize(
        List<float?> list,
        int size)
    {
        while (list.Count < size)
        {
            list.Add(null);
        }

        if (list.Count > size)
        {
            list.RemoveRange(size,list.Count - size);
        }
    }

    /// <summary>
    /// Each dispose runs in its own try, so a failure in the MSR backend does not stop the SMN
    /// backend from being disposed. The SMN backend is disposed only if it implements IDisposable.
    /// Clearing IsAvailable afterwards makes Update return at once.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _msrAccess?.Dispose();
        }
        catch
        {
        }

        try
        {
            (_smnAccess as IDisposable)?.Dispose();
        }
        catch
        {
        }

        _msrAccess = null;
        _msrReader = null;
        _smnAccess = null;
        _zenClockReader = null;
        _cpuInfo = null;
        _topology = null;
        IsAvailable = false;
    }

    /// <summary>
    /// Raw counters and a DateTime tick timestamp kept per core between calls for delta
    /// computation.
    /// </summary>
    private readonly record struct CoreCounterSample(ulong Aperf, ulong Mperf, ulong Energy, long Timestamp);
}
