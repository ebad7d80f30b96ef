namespace CpuTool.Overclock.OC
{
    /// <summary>
    /// The NVIDIA values this application last applied, kept as JSON under local application data
    /// so they can be reapplied on the next start and compared against what the driver reports.
    /// </summary>
    internal sealed class NvidiaVoltageState
    {
        public int CoreOffsetMHz { get; set; }
        public int MemoryOffsetMHz { get; set; }
        public int VoltageBoostPercent { get; set; }
        public int VfVoltageOffsetMillivolts { get; set; }
        public uint PowerLimitWatts { get; set; }
        public int FanSpeedPercent { get; set; }
        public bool ManualFanControlEnabled { get; set; }
        public bool SuppressExternalOverclockWarning { get; set; }
        public string GpuConfiguration { get; set; } = string.Empty;

        private const string FileName = "nvidia_voltage_state.json";

        /// <summary>
        /// A missing or unreadable file yields a fresh state with every value zero, so nothing is
        /// reapplied from it.
        /// </summary>
        internal static NvidiaVoltageState Load() => OverclockStateFile.Load<NvidiaVoltageState>(FileName);

        internal void Save() => OverclockStateFile.Save(this, FileName);
    }
}
