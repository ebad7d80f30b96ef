using System;
using System.Windows.Controls;
using CpuTool.Overclock.OC.Nvidia;

namespace CpuTool.Overclock.OC.Old
{
    /// <summary>
    /// Voltage handling for NVIDIA cards older than Pascal. They have no V/F curve, so the only
    /// voltage setting is the boost percentage, from 0 upwards.
    /// </summary>
    internal static class LegacyVoltageControl
    {
        internal static bool IsLegacyGpu(NvidiaGpuControl gpu)
        {
            return gpu.Architecture is
                NvidiaArchitecture.Tesla or
                NvidiaArchitecture.Fermi or
                NvidiaArchitecture.Kepler or
                NvidiaArchitecture.Maxwell;
        }

        /// <summary>
        /// The slider starts at 0 because a negative value would need the V/F curve. Without boost
        /// support it stays at 0.
        /// </summary>
        internal static void ConfigureSlider(
            NvidiaGpuControl gpu,
            Slider slider,
            int minimum,
            int maximum)
        {
            slider.Minimum = 0;
            slider.Maximum = gpu.SupportsVoltageBoost ? Math.Max(0, maximum) : 0;
        }

        /// <summary>
        /// Zero on a card without boost support has nothing to reset and succeeds.
        /// </summary>
        internal static bool TrySetVoltage(
            NvidiaGpuControl gpu,
            int value,
            out string errorMessage)
        {
            errorMessage = string.Empty;

            if (value == 0 && !gpu.SupportsVoltageBoost)
            {
                return true;
            }

            if (value < 0)
            {
                errorMessage = "This GPU has no V/F curve, so its voltage cannot be lowered.";
                return false;
            }

            return gpu.TrySetVoltageBoostPercent(value, out errorMessage);
        }
    }
}
