using System.Collections.Generic;
using System.Windows;
using LibreHardwareMonitor.Hardware;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        // A sensor counts for a fan or pump whether it reports the speed (RPM) or the duty
        // (percent), so these cover both sensor types.
        private static bool IsCpuFanSensor(ISensor sensor) =>
            IsCpuFanRpmSensor(sensor) || IsCpuFanControlSensor(sensor);

        private static bool IsGpuFanSensor(ISensor sensor) =>
            IsGpuFanRpmSensor(sensor) || IsGpuFanControlSensor(sensor);

        private static bool IsPumpSensor(ISensor sensor) =>
            IsPumpRpmSensor(sensor) || IsPumpControlSensor(sensor);

        /// <summary>
        /// Every sensor with a reading on motherboard hardware and its sub-hardware, such as the
        /// Super I/O chip that carries the fan headers.
        /// </summary>
        private IEnumerable<ISensor> MotherboardSensorsWithValue()
        {
            if (computer == null)
                yield break;

            foreach (IHardware hardware in computer.Hardware)
            {
                if (hardware.HardwareType != HardwareType.Motherboard)
                    continue;

                foreach (ISensor sensor in EnumerateSensorsRecursive(hardware))
                {
                    if (sensor.Value.HasValue)
                        yield return sensor;
                }
            }
        }

        /// <summary>
        /// Fills the pump readings only while they still hold no value, so a pump found by its
        /// exact name in the main sensor pass keeps that reading.
        /// </summary>
        private void TryReadMotherboardPumpFallback()
        {
            foreach (ISensor sensor in MotherboardSensorsWithValue())
            {
                if (pumpRpm == "0 RPM" && IsPumpRpmSensor(sensor))
                {
                    pumpSensorDetected = true;
                    pumpRpm = sensor.Value!.Value.ToString("0") + " RPM";
                }
                else if (pumpPercent == "0 %" && IsPumpControlSensor(sensor))
                {
                    pumpSensorDetected = true;
                    pumpPercent = sensor.Value!.Value.ToString("0") + " %";
                }
            }
        }

        /// <summary>
        /// Same rule as the pump fallback. Case fans are picked with IsCaseFanSensor, which leaves
        /// out processor, graphics card and pump fans.
        /// </summary>
        private void TryReadMotherboardCaseFanFallback()
        {
            foreach (ISensor sensor in MotherboardSensorsWithValue())
            {
                if (!IsCaseFanSensor(sensor))
                    continue;

                if (caseFanRpm == "0 RPM" && sensor.SensorType == SensorType.Fan)
                {
                    caseFanSensorDetected = true;
                    caseFanRpm = sensor.Value!.Value.ToString("0") + " RPM";
                }
                else if ((caseFanPercent == "N/A" || caseFanPercent == "0 %") && sensor.SensorType == SensorType.Control)
                {
                    caseFanSensorDetected = true;
                    caseFanPercent = sensor.Value!.Value.ToString("0") + " %";
                }
            }
        }

        private void TryReadMotherboardCpuFanFallback()
        {
            foreach (ISensor sensor in MotherboardSensorsWithValue())
            {
                if (cpuFanRpm == "0 RPM" && IsCpuFanRpmSensor(sensor))
                {
                    cpuFanRpm = sensor.Value!.Value.ToString("0") + " RPM";
                    overlayCpuFanValue = sensor.Value.Value;
                }
                else if (cpuFanPercent == "0 %" && IsCpuFanControlSensor(sensor))
                {
                    cpuFanPercent = sensor.Value!.Value.ToString("0") + " %";
                }
            }
        }
    }
}
