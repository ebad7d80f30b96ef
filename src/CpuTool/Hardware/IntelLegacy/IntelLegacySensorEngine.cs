using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using LibreHardwareMonitor.PawnIo;

namespace CpuTool.Hardware.IntelLegacy
{
    /// <summary>
    /// Reads an Intel processor's temperatures, clocks and package power from its model-specific
    /// registers through an IMsrAccess (by default the PawnIO Intel MSR module), on a background
    /// thread. Per-core registers are read while pinned to each logical processor; threads of one core
    /// share its sensor.
    /// </summary>
    public sealed class IntelLegacySensorEngine : IDisposable
    {
        // Architectural and model-specific registers as the processor vendor's manual names them.
        private const uint MSR_PLATFORM_INFO = 0xCE;
        private const uint IA32_PERF_STATUS = 0x198;
        private const uint IA32_THERM_STATUS = 0x19C;
        private const uint MSR_TEMPERATURE_TARGET = 0x1A2;
        private const uint IA32_PACKAGE_THERM_STATUS = 0x1B1;
        private const uint MSR_RAPL_POWER_UNIT = 0x606;
        private const uint MSR_PKG_ENERGY_STATUS = 0x611;

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly int _processorCount;
        private readonly CancellationTokenSource _stop = new();
        private IMsrAccess? _msr;
        private Thread? _pollThread;
        private IntelLegacySensorSnapshot? _latestSnapshot;

        private int _tjMax;
        private double? _busClockMHz;
        private double _energyUnitJ;
        private uint? _previousEnergy;
        private long _previousEnergyTimestamp;
        private int[] _coreOfProcessor = Array.Empty<int>();
        private int _coreCount;

        public IntelLegacySensorEngine(int processorCount, IMsrAccess? msr = null)
        {
            _processorCount = Math.Max(1, processorCount);
            _msr = msr;
        }

        // Stand-ins for the tests, which run where no thread can be pinned and the TSC is not timed.
        internal Func<int, Action, bool> RunOnProcessor { get; init; } = ThreadAffinityHelper.TryRunOnLogicalProcessor;

        internal Func<double?> TscFrequencyMHz { get; init; } =
            () => TscClockReader.TryGetTscFrequencyMHz(out double tscMHz) ? tscMHz : null;

        /// <summary>
        /// Returns false when the PawnIO module does not load or the temperature target (TjMax)
        /// cannot be read, which every reading here depends on.
        /// </summary>
        public bool Start()
        {
            if (_pollThread != null)
                return true;

            if (!ReadConstants())
                return false;

            _pollThread = new Thread(Poll) { IsBackground = true, Name = "Intel legacy sensors" };
            _pollThread.Start();
            return true;
        }

        /// <summary>TjMax, the energy unit, the bus clock and the core map, which every poll uses.</summary>
        internal bool ReadConstants()
        {
            _msr ??= new PawnIoIntelMsrAccess();

            // MSR_TEMPERATURE_TARGET bits 23:16: the temperature the thermal readouts count down from.
            if (!_msr.IsAvailable || !TryRead(MSR_TEMPERATURE_TARGET, out ulong target))
                return false;

            _tjMax = (int)((target >> 16) & 0xFF);
            if (_tjMax == 0)
                return false;

            // MSR_RAPL_POWER_UNIT bits 12:8: the energy counter counts 1/2^ESU joules.
            if (TryRead(MSR_RAPL_POWER_UNIT, out ulong powerUnit))
                _energyUnitJ = 1.0 / (1UL << (int)((powerUnit >> 8) & 0x1F));

            // The TSC runs at the maximum non-turbo ratio (MSR_PLATFORM_INFO bits 15:8), so the
            // TSC rate over that ratio is the bus clock, e.g. 3600 MHz / 36 = 100 MHz.
            if (TryRead(MSR_PLATFORM_INFO, out ulong platformInfo) &&
                ((platformInfo >> 8) & 0xFF) is > 0 and var nominalRatio &&
                TscFrequencyMHz() is double tscMHz)
            {
                _busClockMHz = tscMHz / nominalRatio;
            }

            MapCores();
            return true;
        }

        public bool TryGetLatestSnapshot(out IntelLegacySensorSnapshot? snapshot)
        {
            snapshot = Volatile.Read(ref _latestSnapshot);
            return snapshot != null;
        }

        /// <summary>
        /// Gives each logical processor a dense physical core index: its APIC id (CPUID 0Bh EDX,
        /// or CPUID 1 EBX[31:24]) shifted past the SMT bits (CPUID 0Bh level 0 EAX[4:0]). Where a
        /// processor cannot be pinned its index stands in for the APIC id.
        /// </summary>
        private void MapCores()
        {
            bool hasTopologyLeaf = CpuIdReader.IsSupported && CpuIdReader.GetMaxBasicFunction() >= 0xB;
            int smtShift = hasTopologyLeaf ? CpuIdReader.Read(0xB, 0).Eax & 0x1F : 0;
            var coreIds = new Dictionary<int, int>();

            _coreOfProcessor = new int[_processorCount];

            for (int processor = 0; processor < _processorCount; processor++)
            {
                int apicId = processor;

                if (CpuIdReader.IsSupported)
                {
                    RunOnProcessor(processor, () =>
                    {
                        apicId = hasTopologyLeaf
                            ? CpuIdReader.Read(0xB, 0).Edx
                            : (CpuIdReader.Read(1).Ebx >> 24) & 0xFF;
                    });
                }

                int coreKey = apicId >> smtShift;
                if (!coreIds.TryGetValue(coreKey, out int core))
                {
                    core = coreIds.Count;
                    coreIds[coreKey] = core;
                }

                _coreOfProcessor[processor] = core;
            }

            _coreCount = coreIds.Count;
        }

        private void Poll()
        {
            while (!_stop.IsCancellationRequested)
            {
                Volatile.Write(ref _latestSnapshot, ReadSnapshot());
                _stop.Token.WaitHandle.WaitOne(PollInterval);
            }
        }

        internal IntelLegacySensorSnapshot ReadSnapshot()
        {
            var coreTemperatures = new double?[_coreCount];
            double? maxClockMHz = null;

            for (int processor = 0; processor < _processorCount; processor++)
            {
                ulong thermStatus = 0;
                ulong perfStatus = 0;
                bool thermOk = false;
                bool perfOk = false;

                if (!RunOnProcessor(processor, () =>
                    {
                        thermOk = TryRead(IA32_THERM_STATUS, out thermStatus);
                        perfOk = TryRead(IA32_PERF_STATUS, out perfStatus);
                    }))
                {
                    continue;
                }

                // IA32_THERM_STATUS: bit 31 marks a valid reading; bits 22:16 are the degrees
                // below TjMax, e.g. TjMax 100 and a readout of 35 give 65 °C.
                if (thermOk && (thermStatus & 0x8000_0000) != 0)
                    coreTemperatures[_coreOfProcessor[processor]] ??= _tjMax - (int)((thermStatus >> 16) & 0x7F);

                // IA32_PERF_STATUS bits 15:8: the current ratio, e.g. 45 × 100 MHz = 4500 MHz.
                if (perfOk && _busClockMHz is double busClockMHz)
                {
                    double clockMHz = ((perfStatus >> 8) & 0xFF) * busClockMHz;
                    if (clockMHz > 0)
                        maxClockMHz = Math.Max(maxClockMHz ?? 0, clockMHz);
                }
            }

            double? packageTemperature = TryRead(IA32_PACKAGE_THERM_STATUS, out ulong packageStatus)
                ? _tjMax - (int)((packageStatus >> 16) & 0x7F)
                : null;

            return new IntelLegacySensorSnapshot
            {
                PackageTemperatureC = packageTemperature,
                PhysicalCoreTemperaturesC = coreTemperatures,
                CoreMaxTemperatureC = coreTemperatures.Max(),
                MaxCoreClockMHz = maxClockMHz,
                PackagePowerW = ReadPackagePower(),
            };
        }

        /// <summary>
        /// Energy since the last poll over the time since it; the first poll only sets the baseline.
        /// </summary>
        private double? ReadPackagePower()
        {
            if (_energyUnitJ <= 0 || !TryRead(MSR_PKG_ENERGY_STATUS, out ulong energyStatus))
                return null;

            uint energy = (uint)energyStatus;
            long now = Stopwatch.GetTimestamp();
            double? powerW = null;

            if (_previousEnergy is uint previousEnergy)
            {
                double seconds = (now - _previousEnergyTimestamp) / (double)Stopwatch.Frequency;

                // The counter is 32 bits wide; unsigned subtraction carries it over a wrap.
                if (seconds > 0)
                    powerW = unchecked(energy - previousEnergy) * _energyUnitJ / seconds;
            }

            _previousEnergy = energy;
            _previousEnergyTimestamp = now;
            return powerW;
        }

        private bool TryRead(uint msr, out ulong value)
        {
            uint eax = 0;
            uint edx = 0;
            value = 0;

            try
            {
                if (_msr == null || !_msr.TryRead(msr, out eax, out edx))
                    return false;
            }
            catch
            {
                return false;
            }

            value = ((ulong)edx << 32) | eax;
            return true;
        }

        public void Dispose()
        {
            _stop.Cancel();
            _pollThread?.Join();
            _pollThread = null;

            try
            {
                (_msr as IDisposable)?.Dispose();
            }
            catch
            {
            }

            _msr = null;
            _latestSnapshot = null;
        }

        private sealed class PawnIoIntelMsrAccess : IMsrAccess, IDisposable
        {
            private readonly IntelMsr _module = new();

            public bool IsAvailable => _module.IsLoaded;
            public string BackendName => "PawnIO Intel MSR";

            public bool TryRead(uint msr, out uint eax, out uint edx)
            {
                eax = 0;
                edx = 0;
                return _module.ReadMsr(msr, ref eax, ref edx);
            }

            public void Dispose() => _module.Close();
        }
    }
}
