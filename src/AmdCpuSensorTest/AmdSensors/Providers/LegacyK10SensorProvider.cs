/*
 * Reads package temperature, per-core clocks and voltages for AMD processors of families 10h
 * through 16h and writes them into a sensor snapshot. Initialize must run first: it checks vendor
 * and family, creates the module used for SMU, misc-control and MSR reads, and for family 10h also
 * opens a WinRing0 PCI path and looks up the device 18h function 3; for other families it stores a
 * multiplier sampled once, later used to derive the bus clock from the TSC. Update fills
 * temperature before clocks and voltages, preferring the WinRing0 reads on family 10h and the
 * module reads otherwise. Dispose closes both access paths and marks the provider unavailable.
 */
using AmdCpuSensorTest.AmdSensors.LowLevel;
using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.Providers;

/// <summary>
/// AMD Family 10h-16h sensor provider based on LibreHardwareMonitor
/// AmdFamily10/AmdFamily0F behavior.
/// </summary>
public sealed class LegacyK10SensorProvider : IAmdSensorProvider, IDisposable
{
    /// <summary>
    /// Offset of the reported temperature control register in function 3, used both by the WinRing0
    /// PCI read and by the module's ReadMiscCtl fallback.
    /// </summary>
    private const ushort REPORTED_TEMPERATURE_CONTROL_REGISTER = 0xA4;

    // AMD BKDG constants.
    private const uint CLOCK_POWER_TIMING_CONTROL_0_REGISTER = 0xD4;
    /// <summary>
    /// MSR address of COFVID status; its low 32 bits carry the current FID, DID, core VID and
    /// northbridge VID that the update paths decode.
    /// </summary>
    private const uint COFVID_STATUS = 0xC0010071;

    /// <summary>
    /// Errors accumulate across Update calls and are cleared only by Initialize.
    /// </summary>
    private readonly List<string> _errors = new();

    /// <summary>
    /// Created only for family 10h; when it is non-null, UpdateClocksAndVoltages takes the WinRing0
    /// branch.
    /// </summary>
    private WinRing0PciAccess? _pciAccess;
    private PciReader? _pciReader;
    /// <summary>
    /// Stays null when the enumerator finds no matching device, which disables the PCI temperature
    /// read and leaves the module fallback.
    /// </summary>
    private PciDeviceInfo? _miscControlDevice;

    private AmdCpuInfo? _cpuInfo;
    private AmdFamily10? _pawnModule;

    /// <summary>
    /// SMU address read in place of the misc-control register on family 15h models 60h to 7Fh.
    /// </summary>
    private const uint SMU_REPORTED_TEMP_CTRL_OFFSET = 0xD8200CA4u;

    private bool _hasSmuTemperatureRegister;
    private bool _isSvi2;
    /// <summary>
    /// Multiplier decoded from the COFVID value sampled by MeasureTscMultiplier; the TSC frequency
    /// divided by it gives the bus clock. Null on family 10h or when sampling fails.
    /// </summary>
    private double? _tscMultiplier;

    public string Name => "Legacy AMD K10 / Family 10h-16h";

    /// <summary>
    /// True only after Initialize finishes without an exception; Update returns at once otherwise.
    /// </summary>
    public bool IsAvailable { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    public void Initialize(AmdCpuInfo cpuInfo)
    {
        // Reset first so that an early return or exception leaves IsAvailable false and no earlier
        // module or multiplier is reused.
        _errors.Clear();
        _cpuInfo = null;
        _pawnModule = null;
        _tscMultiplier = null;
        IsAvailable = false;

        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (!IsSupportedFamily(cpuInfo.Family))
        {
            _errors.Add($"AMD Family {cpuInfo.Family:X}h is not supported by K10 provider.");
            return;
        }

        try
        {
            _cpuInfo = cpuInfo;
            // Created for every supported family; its reads serve the temperature fallback and the
            // clock path of families other than 10h.
            _pawnModule = new AmdFamily10();

            // Family 10h: temperature and COFVID are read through
            // WinRing0 PCI/MSR access.
            if (cpuInfo.Family == 0x10)
            {
                _pciAccess = new WinRing0PciAccess();

                // If WinRing0 is unavailable, no reader is made and temperature falls back to the
                // module, while clocks still take the family 10h branch because that branch tests
                // only _pciAccess.
                if (_pciAccess.IsAvailable)
                {
                    _pciReader = new PciReader(_pciAccess);
                    var enumerator = new PciDeviceEnumerator(_pciReader);

                    if (enumerator.TryFindAmdDevice(
                            0x18,
                            0x3,
                            out var miscDevice))
                    {
                        _miscControlDevice = miscDevice;
                    }
                }
            }

            // Chooses the VID encoding for the non-10h path: family 15h with model 10h or higher,
            // or any family 16h, uses SVI2; for example family 15h model 02h uses SVI1.
            _isSvi2 =
                (cpuInfo.Family == 0x15 && cpuInfo.Model >= 0x10) ||
                cpuInfo.Family == 0x16;

            // Masking with 0xF0 keeps the upper nibble of the model, so model 65h gives 60h and
            // qualifies, while model 30h does not.
            _hasSmuTemperatureRegister =
                cpuInfo.Family == 0x15 &&
                (
                    (cpuInfo.Model & 0xF0) == 0x60 ||
                    (cpuInfo.Model & 0xF0) == 0x70
                );

            Console.WriteLine();
            Console.WriteLine("[K10-DIAG] Initialization");

            Console.WriteLine(
                $"[K10-DIAG] Family=0x{cpuInfo.Family:X}, " +
                $"Model=0x{cpuInfo.Model:X}, " +
                $"Stepping=0x{cpuInfo.Stepping:X}");

            Console.WriteLine(
                $"[K10-DIAG] Physical cores={cpuInfo.PhysicalCoreCount}, " +
                $"Logical processors={cpuInfo.LogicalProcessorCount}");

            Console.WriteLine(
                $"[K10-DIAG] SVI2={_isSvi2}, " +
                $"SMU temperature path={_hasSmuTemperatureRegister}");

	        // Family 10h clocks are computed in MHz straight from FID and DID, so only the other
	        // families need the TSC multiplier.
	        if (cpuInfo.Family != 0x10)
	        {
	            TryInitializeTscMultiplier();
	        }

	        IsAvailable = true;
	    }
	    catch (Exception ex)
	    {
        // The exception leaves IsAvailable false, so later Update calls do nothing.
        _errors.Add(
            "Legacy K10 initialization failed: " +
            ex.Message);
	    }
}

public void Update(AmdCpuSensorSnapshot snapshot)
{
    if (!IsAvailable ||
        _cpuInfo is null ||
        _pawnModule is null)
    {
        return;
    }

    try
    {
        Console.WriteLine();
        Console.WriteLine("[K10-DIAG] ===== UPDATE BEGIN =====");

        // Both steps share one try block, so an exception in the temperature step skips clocks for
        // this call and appends one error per failing call.
        UpdateTemperature(snapshot);
        UpdateClocksAndVoltages(snapshot);

        Console.WriteLine("[K10-DIAG] ===== UPDATE END =====");
        Console.WriteLine();
    }
    catch (Exception ex)
    {
        _errors.Add(
            "Legacy K10 update failed: " +
            ex.Message);
    }
}

private void UpdateTemperature(
    AmdCpuSensorSnapshot snapshot)
{
    if (_cpuInfo is null || _pawnModule is null)
    {
        return;
    }

    // Family 10h: read F3xA4 through WinRing0 PCI
    if (_cpuInfo.Family == 0x10 &&
        _pciReader is not null &&
        _miscControlDevice is not null)
    {
        if (_pciReader.TryReadDword(
                _miscControlDevice.Bus,
                _miscControlDevice.Device,
                _miscControlDevice.Function,
                REPORTED_TEMPERATURE_CONTROL_REGISTER,
                out uint rawTemperature))
        {
            // Bits 31:21 hold an 11-bit reading in eighths of a degree; a field of 400 gives 50.0
            // °C.
            float reportedTemperature = ((rawTemperature >> 21) & 0x7FF) / 8.0f;

            // A raw value of zero or an out-of-range reading is treated as no data and falls
            // through to the module read below.
            if (rawTemperature != 0 &&
                IsReasonableTemperature(reportedTemperature))
            {
                snapshot.PackageTemperatureC = reportedTemperature;
                snapshot.TctlTemperatureC = reportedTemperature;

                snapshot.SetSource(
                    nameof(AmdCpuSensorSnapshot.PackageTemperatureC),
                    "WinRing0 PCI F3xA4");

                snapshot.SetSource(
                    nameof(AmdCpuSensorSnapshot.TctlTemperatureC),
                    "WinRing0 PCI F3xA4");

                // Returning here keeps the module fallback from running once the PCI path has
                // supplied both values and their sources.
                return;
            }
        }
    }

    uint temperatureRegister;

    try
    {
        if (_hasSmuTemperatureRegister)
        {
            temperatureRegister =
                _pawnModule.ReadSmu(
                    SMU_REPORTED_TEMP_CTRL_OFFSET);
        }
        else
        {
            temperatureRegister =
                _pawnModule.ReadMiscCtl(
                    0,
                    REPORTED_TEMPERATURE_CONTROL_REGISTER);
        }
    }
    catch
    {
        // Any failure of the module read leaves temperature unset for this call without recording
        // an error.
        return;
    }

    if (temperatureRegister == 0)
    {
        return;
    }

    // Decoding depends on family and model because families 15h and 16h may report with a range
    // offset.
    float temperature =
        DecodeTemperature(
            temperatureRegister,
            _cpuInfo.Family,
            _cpuInfo.Model);

    if (!IsReasonableTemperature(temperature))
    {
        return;
    }

    // The fallback fills only values still null and sets no source entry.
    snapshot.PackageTemperatureC ??= temperature;
    snapshot.TctlTemperatureC ??= temperature;
}

private void UpdateClocksAndVoltages(
    AmdCpuSensorSnapshot snapshot)
{
    if (_cpuInfo is null || _pawnModule is null)
    {
        return;
    }

    // Family 10h: read COFVID through WinRing0 on each logical processor
    // and decode per-core FID/DID/VID.
    if (_cpuInfo.Family == 0x10 && _pciAccess is not null)
    {
        // Family 10h always returns after this branch, even if every per-core MSR read fails.
        UpdateFamily10WinRing0(snapshot);
        return;
    }

    // At least one slot is used, and each core index is also passed as the logical processor
    // number to run on.
    int coreCount =
        Math.Max(
            1,
            _cpuInfo.PhysicalCoreCount);

    // Sizes the list to the core count, padding with null or trimming extra entries.
    EnsureListSize(
        snapshot.CoreClocksMHz,
        coreCount);

    float maximumCoreVoltage = 0;
    float maximumNorthbridgeVoltage = 0;

    double? tscFrequencyMHz = null;

    if (TscClockReader.TryGetTscFrequencyMHz(
            out double measuredTscFrequencyMHz))
    {
        tscFrequencyMHz = measuredTscFrequencyMHz;

        Console.WriteLine(
            $"[K10-DIAG] TSC frequency=" +
            $"{measuredTscFrequencyMHz:F3} MHz");
    }
    else
    {
        Console.WriteLine(
            "[K10-DIAG] TSC frequency unavailable.");
    }

    if (_tscMultiplier.HasValue)
    {
        Console.WriteLine(
            $"[K10-DIAG] Stored TSC multiplier=" +
            $"{_tscMultiplier.Value:F6}");
    }
    else
    {
        Console.WriteLine(
            "[K10-DIAG] Stored TSC multiplier unavailable.");
    }

    // Diagnostic only: with a TSC of 3600 MHz and a stored multiplier of 18 the bus clock prints
    // as 200 MHz.
    if (tscFrequencyMHz.HasValue &&
        _tscMultiplier.HasValue &&
        _tscMultiplier.Value > 0)
    {
        double busClock =
            tscFrequencyMHz.Value / _tscMultiplier.Value;

        Console.WriteLine(
            $"[K10-DIAG] Calculated bus clock=" +
            $"{busClock:F3} MHz");
    }

    for (int core = 0; core < coreCount; core++)
    {
        uint eax = 0;
        uint edx = 0;
        bool readSuccess = false;

        // The MSR read runs inside the lambda on the chosen processor; the lambda writes eax, edx
        // and readSuccess, which are read after it returns.
        bool affinitySuccess =
            ThreadAffinityHelper
                .TryRunOnLogicalProcessor(
                    core,
                    () =>
                    {
                        readSuccess =
                            _pawnModule.ReadMsr(
                                COFVID_STATUS,
                                ref eax,
                                ref edx);
                    });

        Console.WriteLine();
        Console.WriteLine($"[K10-DIAG] Core #{core}");

        Console.WriteLine(
            $"[K10-DIAG]   Affinity success={affinitySuccess}");

        Console.WriteLine(
            $"[K10-DIAG]   COFVID read success={readSuccess}");

        if (!affinitySuccess || !readSuccess)
        {
            // A failed core leaves its clock null and adds nothing to the voltage maxima.
            snapshot.CoreClocksMHz[core] = null;
            continue;
        }

        Console.WriteLine(
            $"[K10-DIAG]   COFVID EAX=0x{eax:X8}");

        Console.WriteLine(
            $"[K10-DIAG]   COFVID EDX=0x{edx:X8}");

        // These fields are only printed; the multiplier and voltages are decoded separately below.
        uint cpuFid = eax & 0x1F;
        uint cpuDid = (eax >> 6) & 0x7;
        uint cpuVid = (eax >> 9) & 0x7F;
        uint nbVid = (eax >> 25) & 0x7F;

        Console.WriteLine(
            $"[K10-DIAG]   CpuFid={cpuFid} " +
            $"(0x{cpuFid:X})");

        Console.WriteLine(
            $"[K10-DIAG]   CpuDid={cpuDid} " +
            $"(0x{cpuDid:X})");

        Console.WriteLine(
            $"[K10-DIAG]   CpuVid={cpuVid} " +
            $"(0x{cpuVid:X})");

        Console.WriteLine(
            $"[K10-DIAG]   NbVid={nbVid} " +
            $"(0x{nbVid:X})");

        // The current multiplier times TSC frequency over the stored multiplier gives the clock;
        // with multiplier 9, TSC 3600 MHz and stored 18, bus is 200 MHz and core 1800 MHz. Because
        // both multipliers use the same decoder, its scale factor cancels.
        double multiplier =
            GetCoreMultiplier(
                eax,
                _cpuInfo.Family);

        Console.WriteLine(
            $"[K10-DIAG]   Calculated multiplier=" +
            $"{multiplier:F6}");

        if (multiplier > 0 &&
            tscFrequencyMHz.HasValue &&
            _tscMultiplier.HasValue &&
            _tscMultiplier.Value > 0)
        {
            double busClock =
                tscFrequencyMHz.Value /
                _tscMultiplier.Value;

            double coreClock =
                multiplier * busClock;

            Console.WriteLine(
                $"[K10-DIAG]   BusClock=" +
                $"{busClock:F3} MHz");

            Console.WriteLine(
                $"[K10-DIAG]   CoreClock=" +
                $"{coreClock:F3} MHz");

            // A clock outside 100 to 10000 MHz leaves the slot with whatever value it already
            // held.
            if (IsReasonableClock(coreClock))
            {
                snapshot.CoreClocksMHz[core] =
                    (float)coreClock;
            }

            if (IsReasonableBusClock(busClock))
            {
                // The first accepted bus clock is kept; later cores and callers that already set
                // it do not change it.
                snapshot.BusClockMHz ??=
                    (float)busClock;
            }
        }
        else
        {
            Console.WriteLine(
                "[K10-DIAG]   Clock calculation skipped.");
        }

        uint coreVidRaw = (eax >> 9) & 0x7F;

        float voltage;

        // SVI2 VIDs are 8 bits: bit 20 of EAX becomes bit 7 above the 7 bits at 15:9, and the
        // northbridge VID is the whole top byte.
        if (_isSvi2)
        {
            uint coreVid =
                ((eax >> 13) & 0x80) |
                coreVidRaw;

            uint socVid = eax >> 24;

            voltage =
                DecodeSvi2Voltage(coreVid);

            float socDecoded =
                DecodeSvi2Voltage(socVid);

            Console.WriteLine(
                $"[K10-DIAG]   SVI2 Core VID=" +
                $"{coreVid}");

            Console.WriteLine(
                $"[K10-DIAG]   SVI2 NB VID=" +
                $"{socVid}");

            Console.WriteLine(
                $"[K10-DIAG]   Core voltage decoded=" +
                $"{voltage:F6} V");

            Console.WriteLine(
                $"[K10-DIAG]   NB voltage decoded=" +
                $"{socDecoded:F6} V");

            if (voltage > maximumCoreVoltage)
            {
                maximumCoreVoltage = voltage;
            }

            if (socDecoded > maximumNorthbridgeVoltage)
            {
                maximumNorthbridgeVoltage =
                    socDecoded;
            }
        }
        else
        {
            // SVI1 uses the 7-bit VID at bits 15:9 for the core and bits 31:25 for the
            // northbridge.
            uint coreVid = coreVidRaw;

            voltage =
                DecodeSvi1Voltage(coreVid);

            uint nbVidRaw =
                eax >> 25;

            float nbVoltage =
                DecodeSvi1Voltage(nbVidRaw);

            Console.WriteLine(
                $"[K10-DIAG]   SVI1 Core VID=" +
                $"{coreVid}");

            Console.WriteLine(
                $"[K10-DIAG]   SVI1 NB VID raw=" +
                $"{nbVidRaw}");

            Console.WriteLine(
                $"[K10-DIAG]   Core voltage decoded=" +
                $"{voltage:F6} V");

            Console.WriteLine(
                $"[K10-DIAG]   NB voltage decoded=" +
                $"{nbVoltage:F6} V");

            if (voltage > maximumCoreVoltage)
            {
                maximumCoreVoltage = voltage;
            }

            if (nbVoltage > maximumNorthbridgeVoltage)
            {
                maximumNorthbridgeVoltage =
                    nbVoltage;
            }
        }
    }

    Console.WriteLine();

    Console.WriteLine(
        $"[K10-DIAG] Maximum decoded core voltage=" +
        $"{maximumCoreVoltage:F6} V");

    Console.WriteLine(
        $"[K10-DIAG] Maximum decoded NB voltage=" +
        $"{maximumNorthbridgeVoltage:F6} V");

    // The highest decoded voltage over all cores is reported, and only if the snapshot has none
    // yet.
    if (maximumCoreVoltage > 0)
    {
        snapshot.CoreVoltageV ??=
            maximumCoreVoltage;
    }

    if (maximumNorthbridgeVoltage > 0)
    {
        snapshot.SocVoltageV ??=
            maximumNorthbridgeVoltage;
    }
}

/// <summary>
/// Family 10h path: reads COFVID on each core through WinRing0, decodes clock and VIDs, and writes
/// per-core values plus maximum voltages, average and peak clocks with their sources.
/// </summary>
private void UpdateFamily10WinRing0(
    AmdCpuSensorSnapshot snapshot)
{
    if (_cpuInfo is null || _pciAccess is null)
    {
        return;
    }

    int coreCount =
        Math.Max(1, _cpuInfo.PhysicalCoreCount);

    EnsureListSize(snapshot.CoreClocksMHz, coreCount);
    EnsureListSize(snapshot.CoreVidsV, coreCount);

    float maximumCoreVoltage = 0;
    float maximumNorthbridgeVoltage = 0;

    double totalCoreClockMHz = 0;
    int readCoreClockCount = 0;
    float maximumCoreClockMHz = 0;

    for (int core = 0; core < coreCount; core++)
    {
        if (!_pciAccess.TryReadOnLogicalProcessor(
                COFVID_STATUS,
                core,
                out uint eax,
                out uint edx))
        {
            snapshot.CoreClocksMHz[core] = null;
            snapshot.CoreVidsV[core] = null;
            continue;
        }

        ulong msrValue =
            ((ulong)edx << 32) | eax;

        // An all-zero MSR value is treated as unread rather than decoded as FID 0 and DID 0.
        if (msrValue == 0)
        {
            snapshot.CoreClocksMHz[core] = null;
            snapshot.CoreVidsV[core] = null;
            continue;
        }

        // AmdFamily0F.Core.cs (F10/11h/1xh/RL):
        //   CurCpuFid = EAX[5:0]
        //   CurCpuDid = EAX[8:6]
        //   CurCpuVid = EAX[15:9]
        //   CurNbVid  = EAX[31:25]
        //   CPUCLK   = 100 * (CurCpuFid + 16) / 2^CurCpuDid  [MHz]
        uint cpuFid = eax & 0x3F;
        uint cpuDid = (eax >> 6) & 0x7;
        uint cpuVid = (eax >> 9) & 0x7F;
        uint nbVid = (eax >> 25) & 0x7F;

        // DID is a power-of-two divisor; FID 10 with DID 1 gives 100 × 26 / 2 = 1300 MHz.
        double divisor = 1 << (int)cpuDid;
        double clockMHz =
            100.0 * (cpuFid + 16) / divisor;

        float voltage = DecodeFamily10Vid(cpuVid);
        float northbridgeVoltage =
            DecodeFamily10Vid(nbVid);

        if (IsReasonableClock(clockMHz))
        {
            float clockFloat = (float)clockMHz;
            snapshot.CoreClocksMHz[core] = clockFloat;
            totalCoreClockMHz += clockFloat;
            readCoreClockCount++;

            if (clockFloat > maximumCoreClockMHz)
            {
                maximumCoreClockMHz = clockFloat;
            }
        }
        else
        {
            snapshot.CoreClocksMHz[core] = null;
        }

        // VIDs of 124 or more decode to 0 and are dropped here, as is anything above 2.0 V.
        if (voltage > 0 && voltage <= 2.0f)
        {
            snapshot.CoreVidsV[core] = voltage;
            if (voltage > maximumCoreVoltage)
            {
                maximumCoreVoltage = voltage;
            }
        }
        else
        {
            snapshot.CoreVidsV[core] = null;
        }

        if (northbridgeVoltage > 0 &&
            northbridgeVoltage <= 2.0f &&
            northbridgeVoltage > maximumNorthbridgeVoltage)
        {
            maximumNorthbridgeVoltage =
                northbridgeVoltage;
        }
    }

    // This path overwrites the snapshot values instead of filling only nulls, and reports one
    // maximum as both core voltage and core VID.
    if (maximumCoreVoltage > 0)
    {
        snapshot.CoreVoltageV = maximumCoreVoltage;
        snapshot.CoreVidV = maximumCoreVoltage;
        snapshot.SetSource(
            nameof(AmdCpuSensorSnapshot.CoreVoltageV),
            "WinRing0 MSR C001_0071 CurCpuVid");
        snapshot.SetSource(
            nameof(AmdCpuSensorSnapshot.CoreVidV),
            "WinRing0 MSR C001_0071 CurCpuVid");
    }

    if (maximumNorthbridgeVoltage > 0)
    {
        snapshot.NorthbridgeVoltageV =
            maximumNorthbridgeVoltage;
        snapshot.SetSource(
            nameof(AmdCpuSensorSnapshot.NorthbridgeVoltageV),
            "WinRing0 MSR C001_0071 CurNbVid");
    }

    // Averages only cores whose clock passed the range check; 2600 and 1300 MHz give 1950 MHz.
    if (readCoreClockCount > 0)
    {
        snapshot.AverageCoreClockMHz =
            (float)(totalCoreClockMHz /
                    readCoreClockCount);
        snapshot.PeakClockMHz = maximumCoreClockMHz;
        snapshot.SetSource(
            nameof(AmdCpuSensorSnapshot.AverageCoreClockMHz),
            "WinRing0 MSR C001_0071 CurCpuFid/CurCpuDid");
        snapshot.SetSource(
            nameof(AmdCpuSensorSnapshot.PeakClockMHz),
            "WinRing0 MSR C001_0071 CurCpuFid/CurCpuDid");
    }

    // This path reports the northbridge in NorthbridgeVoltageV and leaves SocVoltageV null.
    snapshot.SocVoltageV = null;
}

/// <summary>
/// Samples COFVID once and stores its decoded multiplier; on any failure the field stays null and
/// the clock calculation is skipped in every update.
/// </summary>
private void TryInitializeTscMultiplier()
{
    if (_pawnModule is null ||
        _cpuInfo is null)
    {
        return;
    }

    try
    {
        _pawnModule.MeasureTscMultiplier(
            out long ctrPerTick,
            out long cofVid);

        Console.WriteLine(
            $"[K10-DIAG] MeasureTscMultiplier " +
            $"ctrPerTick={ctrPerTick}");

        Console.WriteLine(
            $"[K10-DIAG] MeasureTscMultiplier " +
            $"cofVid=0x{(ulong)cofVid:X16}");

        if (ctrPerTick <= 0)
        {
            Console.WriteLine(
                "[K10-DIAG] MeasureTscMultiplier " +
                "returned invalid ctrPerTick.");

            return;
        }

        // Only the low 32 bits are decoded, matching the EAX values read per core.
        uint eax = (uint)cofVid;

        Console.WriteLine(
            $"[K10-DIAG] MeasureTscMultiplier " +
            $"COFVID low32=0x{eax:X8}");

        double multiplier =
            GetCoreMultiplier(
                eax,
                _cpuInfo.Family);

        Console.WriteLine(
            $"[K10-DIAG] Initial TSC multiplier decoded=" +
            $"{multiplier:F6}");

        // Zero results from unsupported families, or from family 14h when no module exists.
        if (multiplier <= 0)
        {
            Console.WriteLine(
                "[K10-DIAG] Initial multiplier rejected.");

            return;
        }

        _tscMultiplier = multiplier;
    }
    catch (Exception ex)
    {
        Console.WriteLine(
            $"[K10-DIAG] MeasureTscMultiplier exception: " +
            ex.Message);

        _tscMultiplier = null;
    }
}
    /// <summary>
    /// Turns a COFVID low word into a relative multiplier per family; for families 10h, 11h, 15h
    /// and 16h, FID 16 with DID 1 gives 0.5 × 32 / 2 = 8.
    /// </summary>
    private double GetCoreMultiplier(
        uint cofVidEax,
        int family)
    {
        switch (family)
        {
            // Family 10h, 11h, 15h, 16h
            case 0x10:
            case 0x11:
            case 0x15:
            case 0x16:
                {
                    uint cpuDid =
                        (cofVidEax >> 6) & 0x7;

                    uint cpuFid =
                        cofVidEax & 0x1F;

                    return
                        0.5 *
                        (cpuFid + 0x10) /
                        (1 << (int)cpuDid);
                }

            // Family 12h Llano
            case 0x12:
                {
                    uint cpuFid =
                        (cofVidEax >> 4) & 0x1F;

                    double divisor;

                    // The low nibble selects the divisor from this table, and codes above 8 fall
                    // back to 1; FID 8 with code 1 gives 24 / 1.5 = 16.
                    switch (cofVidEax & 0xF)
                    {
                        case 0: divisor = 1; break;
                        case 1: divisor = 1.5; break;
                        case 2: divisor = 2; break;
                        case 3: divisor = 3; break;
                        case 4: divisor = 4; break;
                        case 5: divisor = 6; break;
                        case 6: divisor = 8; break;
                        case 7: divisor = 12; break;
                        case 8: divisor = 16; break;
                        default: divisor = 1; break;
                    }

                    return (cpuFid + 0x10) / divisor;
                }

            // Family 14h Bobcat
            case 0x14:
                {
                    uint fid =
                        (cofVidEax >> 4) & 0x1F;

                    uint did =
                        cofVidEax & 0xF;

                    if (_pawnModule is null)
                    {
                        return 0;
                    }

                    // Reads the misc-control register on every call; a low field of 8 with FID 1
                    // and DID 2 gives 24 / 2.5 = 9.6.
                    return
                        ((_pawnModule.ReadMiscCtl(
                            0,
                            CLOCK_POWER_TIMING_CONTROL_0_REGISTER) &
                         0x1F) + 0x10) /
                        (fid + did * 0.25 + 1);
                }

            default:
                return 0;
        }
    }

    private static float DecodeTemperature(
        uint value,
        int family,
        int model)
    {
        // AMD BKDG:
        // Family 15h/16h use the range select bits.
        if ((family == 0x15 || family == 0x16) &&
            (value & 0x30000) == 0x30000)
        {
            if (family == 0x15 &&
                (model & 0xF0) == 0)
            {
                // Family 15h models 00h to 0Fh clear the two low bits of the field before scaling,
                // so a field of 803 reads as 800.
                return
                    ((value >> 21) & 0x7FC) / 8.0f - 49.0f;
            }

            return
                ((value >> 21) & 0x7FF) / 8.0f - 49.0f;
        }

        return
            ((value >> 21) & 0x7FF) / 8.0f;
    }

    private static float DecodeSvi1Voltage(
        uint vid)
    {
        // VIDs of 124 or more return 0, which callers treat as no voltage; VID 20 gives 1.55 −
        // 0.25 = 1.30 V.
        if (vid >= 124)
        {
            return 0;
        }

        return
            1.55f -
            0.0125f * vid;
    }

    private static float DecodeFamily10Vid(
        uint vid)
    {
        // Same scale as SVI1: VID 40 gives 1.05 V, and 124 or more returns 0.
        if (vid >= 124)
        {
            return 0;
        }

        return
            1.55f -
            0.0125f * vid;
    }

    private static float DecodeSvi2Voltage(
        uint vid)
    {
        // SVI2 steps by 6.25 mV over 8 bits; VID 40 gives 1.30 V, and 248 or more returns 0.
        if (vid >= 248)
        {
            return 0;
        }

        return
            1.55f -
            0.00625f * vid;
    }

    private static bool IsSupportedFamily(
        int family)
    {
        return
            family == 0x10 ||
            family == 0x11 ||
            family == 0x12 ||
            family == 0x14 ||
            family == 0x15 ||
            family == 0x16;
    }

    private static bool IsReasonableTemperature(
        float value)
    {
        // Accepts readings from −50 to 150 °C, which covers the 49-degree offset of range-select
        // values.
        return
            !float.IsNaN(value) &&
            !float.IsInfinity(value) &&
            value >= -50 &&
            value <= 150;
    }

    private static bool IsReasonableClock(
        double value)
    {
        return
            !double.IsNaN(value) &&
            !double.IsInfinity(value) &&
            value >= 100 &&
            value <= 10000;
    }

    private static bool IsReasonableBusClock(
        double value)
    {
        return
            !double.IsNaN(value) &&
            !double.IsInfinity(value) &&
            value >= 25 &&
            value <= 500;
    }

    /// <summary>
    /// Existing entries below the target size are kept, so values from an earlier update remain
    /// until overwritten.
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
            list.RemoveRange(
                size,
                list.Count - size);
        }
    }

    public void Dispose()
    {
        // Each release sits in its own empty catch so a failure in one still lets the other run
        // and the fields be cleared.
        try
        {
            _pawnModule?.Close();
        }
        catch
        {
        }

        _pawnModule = null;
        _cpuInfo = null;

        try
        {
            _pciAccess?.Dispose();
        }
        catch
        {
        }

        _pciReader = null;
        _miscControlDevice = null;
        _pciAccess = null;

        // With this false, Update returns without touching the cleared references.
        IsAvailable = false;
    }
}
