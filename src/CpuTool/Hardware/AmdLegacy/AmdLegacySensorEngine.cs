using System;
using System.Collections.Generic;
using System.Threading;
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using AmdCpuSensorTest.AmdSensors.Providers;

namespace CpuTool.Hardware.AmdLegacy
{
    /// <summary>
    /// Joins the AMD sensor library to the main window: detects the processor, keeps the providers
    /// its family calls for that come up available, and polls them on a background thread. Each
    /// cycle fills a fresh snapshot, since the providers only fill values that are still empty.
    /// </summary>
    public sealed class AmdLegacySensorEngine : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly List<IAmdSensorProvider> _providers = new();
        private readonly CancellationTokenSource _stop = new();
        private Thread? _pollThread;
        private AmdCpuSensorSnapshot? _latestSnapshot;

        /// <summary>
        /// Returns false, and polls nothing, when no provider is available on this machine.
        /// </summary>
        public bool Start()
        {
            if (_pollThread != null)
                return true;

            AmdCpuInfo cpuInfo = AmdCpuInfo.Detect();

            foreach (IAmdSensorProvider provider in CreateProviders(cpuInfo))
            {
                provider.Initialize(cpuInfo);

                // The SMU provider becomes available only through its backend.
                if (provider is RyzenSmuProvider smuProvider)
                    smuProvider.AttachSmuAccess(new RyzenAdjSmuAccess());

                if (provider.IsAvailable)
                    _providers.Add(provider);
                else
                    provider.Dispose();
            }

            if (_providers.Count == 0)
                return false;

            _pollThread = new Thread(Poll) { IsBackground = true, Name = "AMD legacy sensors" };
            _pollThread.Start();
            return true;
        }

        public bool TryGetSnapshot(out AmdCpuSensorSnapshot? snapshot)
        {
            snapshot = Volatile.Read(ref _latestSnapshot);
            return snapshot != null;
        }

        /// <summary>
        /// The providers in priority order for the processor's family; LibreHardwareMonitor comes
        /// last for any AMD processor. Providers that read only through PawnIO are left out when
        /// PawnIoProbe finds no PawnIO backend for the family; Family 10h also reads through
        /// WinRing0, and the Zen provider through RyzenAdj.
        /// </summary>
        private static List<IAmdSensorProvider> CreateProviders(AmdCpuInfo cpuInfo)
        {
            var providers = new List<IAmdSensorProvider>();

            if (!cpuInfo.IsAmd)
                return providers;

            bool pawnIo = PawnIoProbe.Probe(cpuInfo).MsrBackendSupported;

            switch (cpuInfo.Family)
            {
                case 0x0F when pawnIo:
                    providers.Add(new LegacyK8SensorProvider());
                    break;

                case 0x10:
                case 0x11 or 0x12 or 0x14 when pawnIo:
                    providers.Add(new LegacyK10SensorProvider());
                    break;

                case 0x15 or 0x16 when pawnIo:
                    providers.Add(new LegacyK10SensorProvider());
                    providers.Add(new Family15hPowerProvider());
                    break;

                case 0x17:
                case 0x19:
                case 0x1A:
                    providers.Add(new ZenAmdSensorProvider());
                    providers.Add(new RyzenSmuProvider());
                    break;
            }

            providers.Add(new LibreAmdSensorProvider());
            return providers;
        }

        private void Poll()
        {
            while (!_stop.IsCancellationRequested)
            {
                var snapshot = new AmdCpuSensorSnapshot();

                foreach (IAmdSensorProvider provider in _providers)
                    provider.Update(snapshot);

                Volatile.Write(ref _latestSnapshot, snapshot);
                _stop.Token.WaitHandle.WaitOne(PollInterval);
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _pollThread?.Join();
            _pollThread = null;

            foreach (IAmdSensorProvider provider in _providers)
                provider.Dispose();

            _providers.Clear();
            _latestSnapshot = null;
        }
    }
}
