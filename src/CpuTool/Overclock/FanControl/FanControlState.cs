namespace CpuTool.Overclock.FanControl
{
    /// <summary>
    /// The GPU fan mode, manual speed and curve speeds the main window last used, kept as JSON under
    /// local application data. Mode holds "Auto", "Manual" or "Curve".
    /// </summary>
    internal sealed class FanControlState
    {
        public string Mode { get; set; } = "Auto";
        public int ManualSpeedPercent { get; set; } = 100;
        public int[] CurveSpeeds { get; set; } = { 20, 30, 40, 55, 70, 85, 100 };

        private const string FileName = "fan_control_state.json";

        /// <summary>
        /// A missing or unreadable file yields the defaults, so the fans start in Auto.
        /// </summary>
        internal static FanControlState Load() => OverclockStateFile.Load<FanControlState>(FileName);

        internal void Save() => OverclockStateFile.Save(this, FileName);
    }
}
