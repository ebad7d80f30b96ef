/*
 * Sorts LibreHardwareMonitor sensors into CPU, GPU, motherboard, fan, pump and storage roles by
 * checking the SensorType first and then looking for substrings in the name. Most predicates are
 * static and only say yes or no. Three methods score candidates instead and keep the best one: the
 * laptop CPU temperature fallback, the motherboard temperature search and the motherboard voltage
 * fallback. The two motherboard methods walk the `computer` field's Motherboard hardware and its
 * sub-hardware, and they return nothing when `computer` is null. The temperature fallback adds a
 * display row through AddSensor, while the voltage fallback only writes into ref strings that are
 * still blank.
 */
using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Accepts a temperature sensor that has a reading and whose name suggests a per-core or
        /// per-CCD value. Derived or package-wide names are rejected first, so "Core Max", "Core
        /// Average" and "Core Distance to TjMax" all fail even though they contain "core".
        /// </summary>
        private static bool IsCpuCoreTempSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature || !sensor.Value.HasValue)
                return false;

            string name = SensorName(sensor);

            if (name.Contains("distance") ||
                name.Contains("average") ||
                name.Contains("max") ||
                name.Contains("tctl") ||
                name.Contains("tdie"))
                return false;

            return name.Contains("core") ||
                   name.Contains("p core") ||
                   name.Contains("e core") ||
                   name.Contains("cpu core") ||
                   name.Contains("ccd");
        }

        /// <summary>
        /// Scores every CPU temperature sensor, including those on sub-hardware, by name and
        /// returns the reading with the highest score, or null when nothing scores above zero.
        /// Package-level names rank above per-core names, and per-core names rank above generic
        /// "cpu … thermal" names.
        /// </summary>
        private static double? GetLaptopCpuTemperatureFallback(IHardware cpuHardware)
        {
            var candidates = new List<(double Value, int Priority)>();

            foreach (var sensor in EnumerateSensorsRecursive(cpuHardware))
            {
                if (sensor.SensorType != SensorType.Temperature || !sensor.Value.HasValue)
                    continue;

                double value = sensor.Value.Value;
                // Keeps readings in the range (0, 130]. The NaN check is needed because NaN fails
                // both comparisons and would otherwise get through.
                if (value <= 0 || value > 130 || double.IsNaN(value))
                    continue;

                string name = SensorName(sensor);
                int priority = 0;

                // The if-chain is ordered, so the first matching rule sets the score. An exact
                // "cpu package" gets 100, but a name that only contains it, such as "cpu package
                // sensor", gets 94 because the earlier "package temperature" test did not match.
                if (name == "cpu package")
                    priority = 100;
                else if (name == "package")
                    priority = 98;
                else if (name.Contains("package temperature"))
                    priority = 96;
                else if (name.Contains("cpu package"))
                    priority = 94;
                else if (name == "cpu temp")
                    priority = 92;
                else if (name.Contains("cpu temperature"))
                    priority = 90;
                else if (name.Contains("processor temperature"))
                    priority = 88;
                else if (name.Contains("processor temp"))
                    priority = 86;
                else if (name.Contains("cpu die"))
                    priority = 84;
                else if (name.Contains("tctl") || name.Contains("tdie"))
                    priority = 82;
                else if (name.Contains("core max"))
                    priority = 78;
                else if (name.Contains("core") && !name.Contains("distance"))
                    priority = 70;
                else if (name.Contains("cpu") && name.Contains("thermal"))
                    priority = 68;
                else if (name.Contains("processor") && name.Contains("thermal"))
                    priority = 66;

                // Runs after the scoring chain and overrides it. For example, "gpu core" would
                // score 70 from the "core" rule but is reset to 0 here and dropped.
                if (name.Contains("gpu") || name.Contains("graphics") || name.Contains("pch")
                    || name.Contains("chipset") || name.Contains("vrm") || name.Contains("ssd")
                    || name.Contains("nvme") || name.Contains("memory") || name.Contains("battery"))
                    priority = 0;

                if (priority > 0)
                    candidates.Add((value, priority));
            }

            // Highest score wins, and the higher reading breaks a tie. Example: "cpu package" at
            // 72 (100) beats "core max" at 85 (78), so the result is 72. Two "core" sensors at 60
            // and 65 both score 70, so the result is 65. An empty list gives null because the
            // values are projected to double? before FirstOrDefault.
            return candidates
                .OrderByDescending(x => x.Priority)
                .ThenByDescending(x => x.Value)
                .Select(x => (double?)x.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Accepts power sensors named as a package total, a CPU total or an AMD or Intel power
        /// limit term such as ppt, tdp or "ia cores". No value check is made here.
        /// </summary>
        private static bool IsCpuPowerSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Power)
                return false;

            string name = SensorName(sensor);

            return name == "package" ||
                   name == "cpu package" ||
                   name.Contains("cpu package") ||
                   name.Contains("package power") ||
                   name.Contains("cpu power") ||
                   name.Contains("processor power") ||
                   name.Contains("total cpu") ||
                   name.Contains("ppt") ||
                   name.Contains("tdp") ||
                   name.Contains("ia cores") ||
                   name.Contains("core power");
        }

        /// <summary>
        /// Accepts clock sensors whose names contain "core", "effective" or "cpu clock". A bus or
        /// cache clock is only excluded if its name contains none of these.
        /// </summary>
        private static bool IsCpuClockSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Clock)
                return false;

            string name = SensorName(sensor);

            return name.Contains("core") ||
                   name.Contains("p core") ||
                   name.Contains("e core") ||
                   name.Contains("effective") ||
                   name.Contains("cpu clock");
        }

        /// <summary>
        /// Matches only Clock sensors, using NameHasAny with reference-clock names. The same
        /// pattern (type check, then a term list) is used by the predicates below that call
        /// NameHasAny.
        /// </summary>
        private static bool IsBusClockSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Clock)
                return false;

            return NameHasAny(sensor, new[] { "bus speed", "bus clock", "bclk", "base clock", "reference clock", "external clock" });
        }

        private static bool IsPCoreClockSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Clock)
                return false;

            return NameHasAny(sensor, new[] { "p core", "p-core", "performance core" });
        }

        private static bool IsECoreClockSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Clock)
                return false;

            return NameHasAny(sensor, new[] { "e core", "e-core", "efficiency core" });
        }

        private static bool IsCacheClockSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Clock)
                return false;

            return NameHasAny(sensor, new[] { "llc", "ring", "cache", "uncore", "fabric", "l3", "nb clock", "northbridge", "cpu nb", "mesh", "soc clock", "fclk", "uclk" });
        }

        /// <summary>
        /// Requires a CPU-rail term and rejects any name containing the substrings "soc", "sa" or
        /// "ioc" anywhere. SoC and system-agent rails are therefore left to IsSaVoltageSensor.
        /// </summary>
        private static bool IsCpuVoltageSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Voltage)
                return false;

            string name = SensorName(sensor);

            return (name.Contains("cpu") || name.Contains("vcore") || name.Contains("core voltage") || name.Contains("vddcr cpu") || name.Contains("vid"))
                && !name.Contains("soc") && !name.Contains("sa") && !name.Contains("ioc");
        }

        /// <summary>
        /// Unlike most of its neighbours, this applies the type check and the name test in one
        /// expression. The hybrid-core term list is the same one used by IsPCoreClockSensor.
        /// </summary>
        private static bool IsPCoreVoltageSensor(ISensor sensor)
        {
            return sensor.SensorType == SensorType.Voltage &&
                   NameHasAny(sensor, new[] { "p core", "p-core", "performance core" });
        }

        private static bool IsECoreVoltageSensor(ISensor sensor)
        {
            return sensor.SensorType == SensorType.Voltage &&
                   NameHasAny(sensor, new[] { "e core", "e-core", "efficiency core" });
        }

        /// <summary>
        /// Any Current sensor whose name contains one of these regulator or limit terms counts,
        /// including the short term "vr".
        /// </summary>
        private static bool IsCpuCurrentSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Current)
                return false;

            return NameHasAny(sensor, new[] { "vr", "vrm", "vout", "iout", "current", "icc", "tdc", "edc", "core current", "cpu current", "vcore current" });
        }

        /// <summary>
        /// Shares its term list with IsCpuFanControlSensor; the only difference is Fan versus
        /// Control type. "fan #1" and "fan 1" also appear in the GPU fan predicates, so the name
        /// test alone does not separate a CPU fan from a GPU fan.
        /// </summary>
        private static bool IsCpuFanRpmSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Fan)
                return false;

            return NameHasAny(sensor, new[] { "cpu fan", "cpu_fan", "processor fan", "cpu cooler", "cpu opt", "cpu optional", "fan #1", "fan 1" });
        }

        /// <summary>
        /// For laptops whose fans have generic names. It needs a present reading and accepts an
        /// exact "fan" or "fan 0" spelling, or a name containing main, thermal, cooling or internal
        /// fan.
        /// </summary>
        private static bool IsLaptopCpuFanFallbackSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Fan || !sensor.Value.HasValue)
                return false;

            string name = SensorName(sensor);

            return name == "fan" ||
                   name == "fan 0" ||
                   name == "fan #0" ||
                   name == "fan0" ||
                   name.Contains("main fan") ||
                   name.Contains("thermal fan") ||
                   name.Contains("cooling fan") ||
                   name.Contains("internal fan");
        }

        private static bool IsCpuFanControlSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Control)
                return false;

            return NameHasAny(sensor, new[] { "cpu fan", "cpu_fan", "processor fan", "cpu cooler", "cpu opt", "cpu optional", "fan #1", "fan 1" });
        }

        /// <summary>
        /// Pump RPM and pump control (IsPumpControlSensor) use the same term list and differ only
        /// in SensorType.
        /// </summary>
        private static bool IsPumpRpmSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Fan)
                return false;

            return NameHasAny(sensor, new[] { "pump", "aio", "water pump", "w pump", "wpump", "liquid" });
        }

        private static bool IsPumpControlSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Control)
                return false;

            return NameHasAny(sensor, new[] { "pump", "aio", "water pump", "w pump", "wpump", "liquid" });
        }

        private static bool IsCaseFanRpmSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Fan)
                return false;

            return NameHasAny(sensor, new[] { "system fan", "sys fan", "case fan", "chassis fan", "cha fan", "fan #2", "fan 2", "aux fan" });
        }

        /// <summary>
        /// The short term "mos" already covers "vr mos", "vrm mos" and "mosfet" as substrings. The
        /// longer entries stay in the list without changing the result.
        /// </summary>
        private static bool IsVrmTemperatureSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature)
                return false;

            return NameHasAny(sensor, new[] { "vrm", "vr mos", "vrm mos", "mos", "mosfet", "vcore vrm", "cpu vrm", "vr loop", "power stage" });
        }

        private static bool IsPchTemperatureSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature)
                return false;

            return NameHasAny(sensor, new[] { "pch", "chipset", "southbridge", "sb temp", "platform controller hub" });
        }

        private static bool IsM2SocketTemperatureSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature)
                return false;

            return NameHasAny(sensor, new[] { "m2", "m.2", "m2 #", "m.2 #", "nvme socket", "ssd socket", "m2 socket", "m.2 socket" });
        }

        private static bool IsCpuSocketTemperatureSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature)
                return false;

            return NameHasAny(sensor, new[] { "cpu socket", "socket", "cpu substrate", "tcase", "cpu external", "processor socket" });
        }

        /// <summary>
        /// Searches every Motherboard hardware and its sub-hardware for the temperature sensor with
        /// the best name score. Returns null when `computer` is null or when no sensor scores above
        /// zero.
        /// </summary>
        private ISensor? FindBestMotherboardTemperatureSensor()
        {
            if (computer == null)
                return null;

            ISensor? bestSensor = null;
            int bestPriority = 0;

            foreach (IHardware hardware in computer.Hardware)
            {
                if (hardware.HardwareType != HardwareType.Motherboard)
                    continue;

                foreach (IHardware device in EnumerateHardwareRecursive(hardware))
                {
                    foreach (ISensor sensor in device.Sensors)
                    {
                        if (sensor.SensorType != SensorType.Temperature || !sensor.Value.HasValue)
                            continue;

                        double value = sensor.Value.Value;
                        // Accepts only readings in the range (0, 110]. Infinity and NaN are
                        // checked explicitly so they cannot pass the bounds test.
                        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > 110)
                            continue;

                        // Lower-cases the name directly instead of calling SensorName, so the
                        // literals below must be written in lower case.
                        string name = sensor.Name.Trim().ToLowerInvariant();

                        int priority = 0;

                        // Exact board or system names score highest. Generic names such as "temp
                        // #1" (40) and "tmpin0" (30) are used only when nothing better exists, and
                        // any other name scores 0.
                        if (name == "motherboard" ||
                            name == "mainboard" ||
                            name == "motherboard temperature" ||
                            name == "mainboard temperature")
                            priority = 100;

                        else if (name == "system" || name == "system temperature")
                            priority = 95;

                        else if (name.Contains("motherboard") || name.Contains("mainboard"))
                            priority = 90;

                        else if (name.Contains("system temp"))
                            priority = 85;

                        else if (name == "board" || name == "board temperature")
                            priority = 80;

                        else if (name == "temp #1" || name == "temperature #1")
                            priority = 40;

                        else if (name == "tmpin0")
                            priority = 30;

                        // The comparison is strict and bestPriority starts at 0. A zero-score
                        // sensor is therefore never chosen, and on a tie the first sensor found
                        // keeps its place.
                        if (priority > bestPriority)
                        {
                            bestPriority = priority;
                            bestSensor = sensor;
                        }
                    }
                }
            }

            return bestSensor;
        }

        /// <summary>
        /// Adds a "Motherboard Temp" row with the current value and the running maximum kept under
        /// that key by UpdateMaxValue. Returns false without adding a row when no sensor qualifies.
        /// </summary>
        private bool TryReadMotherboardTemperatureFallback()
        {
            ISensor? sensor = FindBestMotherboardTemperatureSensor();
            if (sensor == null)
                return false;

            // GetValueOrDefault yields 0 if the reading is null at this point. The search only
            // picked sensors that had a value.
            double value = sensor.Value.GetValueOrDefault();

            AddSensor(
                motherboardSection,
                "Motherboard Temp",
                $"{value:0} °C",
                $"{UpdateMaxValue("Motherboard Temp", value):0} °C",
                GetTemperatureBrush(value));

            return true;
        }

        /// <summary>
        /// The generic term "temperature" means almost any temperature sensor matches, so this test
        /// depends on the caller passing only storage hardware.
        /// </summary>
        private static bool IsStorageTemperatureSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature)
                return false;

            return NameHasAny(sensor, new[] { "composite temperature", "temperature", "airflow", "assembly", "controller", "drive temperature" });
        }
        /// <summary>
        /// Engine-specific loads (memory, video engine, bus, copy, encode, decode) are rejected
        /// before the positive test, so "gpu memory" does not pass through the "gpu" terms. The
        /// "3d" substring covers "d3d 3d" and other names that include a 3D engine.
        /// </summary>
        private static bool IsGpuLoadSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Load)
                return false;

            string name = SensorName(sensor);

            if (name.Contains("memory") ||
                name.Contains("video engine") ||
                name.Contains("bus") ||
                name.Contains("copy") ||
                name.Contains("encode") ||
                name.Contains("decode"))
                return false;

            return name == "gpu core" ||
                   name == "gpu usage" ||
                   name == "gpu load" ||
                   name == "d3d 3d" ||
                   name.Contains("gpu core") ||
                   name.Contains("gpu usage") ||
                   name.Contains("gpu load") ||
                   name.Contains("3d");
        }

        /// <summary>
        /// Memory, junction and VRAM names are excluded first. After that, any remaining name
        /// containing "core" or "edge" is treated as the GPU core temperature.
        /// </summary>
        private static bool IsGpuCoreTempSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature)
                return false;

            string name = SensorName(sensor);

            if (name.Contains("memory") ||
                name.Contains("junction") ||
                name.Contains("vram"))
                return false;

            return name == "gpu core" ||
                   name.Contains("gpu core") ||
                   name.Contains("gpu temperature") ||
                   name.Contains("edge") ||
                   name.Contains("core");
        }

        private static bool IsGpuMemoryTempSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Temperature)
                return false;

            return NameHasAny(sensor, new[] { "memory junction", "junction", "memory temperature", "memory temp", "vram", "gpu memory", "hot spot memory" });
        }

        /// <summary>
        /// Matches "core" only as the whole name, while "gpu core" and "graphics" may appear
        /// anywhere. Any name with "memory" is then rejected.
        /// </summary>
        private static bool IsGpuCoreClockSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Clock)
                return false;

            string name = SensorName(sensor);

            return (name.Contains("gpu core") ||
                    name == "core" ||
                    name.Contains("graphics")) &&
                   !name.Contains("memory");
        }

        private static bool IsGpuMemoryClockSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Clock)
                return false;

            return NameHasAny(sensor, new[] { "gpu memory", "memory clock", "vram clock", "mem clock" });
        }

        private static bool IsGpuPowerSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Power)
                return false;

            return NameHasAny(sensor, new[] { "gpu", "board power", "total graphics", "graphics power", "chip power", "asic power", "package power" });
        }

        private static bool IsGpuVoltageSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Voltage)
                return false;

            return NameHasAny(sensor, new[] { "gpu core", "vddc", "core voltage", "vcore", "gpu voltage", "graphics voltage" });
        }

        /// <summary>
        /// Fan sensors count if the name is exactly "fan" or contains gpu fan, fan 1, fan #1 or
        /// cooler. IsGpuFanControlSensor uses the same test on Control sensors.
        /// </summary>
        private static bool IsGpuFanRpmSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Fan)
                return false;

            string name = SensorName(sensor);

            return name.Contains("gpu fan") ||
                   name.Contains("fan 1") ||
                   name.Contains("fan #1") ||
                   name.Contains("cooler") ||
                   name == "fan";
        }

        private static bool IsGpuFanControlSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Control)
                return false;

            string name = SensorName(sensor);

            return name.Contains("gpu fan") ||
                   name.Contains("fan 1") ||
                   name.Contains("fan #1") ||
                   name.Contains("cooler") ||
                   name == "fan";
        }


        /// <summary>
        /// Starts a new process from the current executable's path and then shuts down this
        /// application. MainModule and FileName are asserted non-null with the null-forgiving
        /// operator.
        /// </summary>
        private void RestartApp_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(
                System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!);
            Application.Current.Shutdown();
        }

        // ---------------- MOTHERBOARD VOLTAGE HELPERS ----------------

        private static bool IsPlus12VoltageSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Voltage) return false;
            string name = SensorName(sensor);

            // Has no value-range check, so any voltage whose name contains "12v" or "vin6"
            // matches. TryReadMotherboardVoltageFallback adds the 9–15 V range on top of similar
            // name rules.
            return name == "+12v" ||
                   name.Contains("+12v") ||
                   name.Contains("12v") ||
                   name.Contains("vin6") ||
                   name.Contains("12 v");
        }

        private static bool IsPlus5VoltageSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Voltage) return false;
            string name = SensorName(sensor);

            // Any name containing "5v" matches, which includes strings such as "+5vsb" or "1.05v".
            // Only the fallback method below restricts the reading to 4–6.5 V.
            return name == "+5v" ||
                   name.Contains("+5v") ||
                   name.Contains("5v") ||
                   name.Contains("5 v");
        }

        /// <summary>
        /// The broad terms "vdd" and "memory" mean this can match rails beyond DRAM. The fallback
        /// method below ranks DRAM names explicitly and blocks SoC and system-agent names instead
        /// of using this list.
        /// </summary>
        private static bool IsRamVoltageSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Voltage) return false;
            return NameHasAny(sensor, new[] { "dimm", "dram", "memory", "ddr", "vddq", "vdd", "mem v", "dram voltage" });
        }

        private static bool IsSaVoltageSensor(ISensor sensor)
        {
            if (sensor.SensorType != SensorType.Voltage) return false;
            return NameHasAny(sensor, new[] { "system agent", "sa voltage", "cpu sa", "vccsa", "uncore voltage", "soc voltage", "vddcr soc" });
        }

        /// <summary>
        /// Fills each of the four display strings only if it is null or whitespace on entry,
        /// formatted like "12.096 V". A slot that is already filled skips its search, and a slot
        /// with no scored match is left unchanged. All four searches run in one pass over the
        /// motherboard voltage sensors.
        /// </summary>
        private void TryReadMotherboardVoltageFallback(ref string plus12V, ref string plus5V, ref string ramVoltage, ref string saVoltage)
        {
            if (computer == null) return;

            ISensor? exactPlus12 = null;
            ISensor? exactPlus5 = null;
            ISensor? exactRam = null;
            ISensor? exactSa = null;

            int bestPlus12 = 0;
            int bestPlus5 = 0;
            int bestRam = 0;
            int bestSa = 0;

            foreach (IHardware hardware in computer.Hardware)
            {
                if (hardware.HardwareType != HardwareType.Motherboard)
                    continue;

                foreach (IHardware device in EnumerateHardwareRecursive(hardware))
                {
                    foreach (ISensor sensor in device.Sensors)
                    {
                        if (sensor.SensorType != SensorType.Voltage || !sensor.Value.HasValue)
                            continue;

                        double value = sensor.Value.Value;
                        // Zero, negative, NaN and infinite readings are discarded before any slot
                        // looks at them.
                        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                            continue;

                        string name = sensor.Name.Trim().ToLowerInvariant();

                        // A sensor must lie within the slot's voltage window before its name is
                        // scored. A "+12v" sensor reading 0.9 V is ignored, and a "vin6" reading
                        // 12.1 V scores 40.
                        if (string.IsNullOrWhiteSpace(plus12V) && value >= 9.0 && value <= 15.0)
                        {
                            int priority = 0;
                            if (name == "+12v" || name == "12v" || name == "+12 v" || name == "12 v") priority = 100;
                            else if (name.Contains("+12v") || name.Contains("+12 v")) priority = 95;
                            else if (name.Contains("12v") || name.Contains("12 v")) priority = 90;
                            else if (name == "vin6") priority = 40;
                            // A strict greater-than means the first sensor found at the top score
                            // for a slot is kept. The same rule applies to the other three slots.
                            if (priority > bestPlus12) { bestPlus12 = priority; exactPlus12 = sensor; }
                        }

                        if (string.IsNullOrWhiteSpace(plus5V) && value >= 4.0 && value <= 6.5)
                        {
                            int priority = 0;
                            if (name == "+5v" || name == "5v" || name == "+5 v" || name == "5 v") priority = 100;
                            else if (name.Contains("+5v") || name.Contains("+5 v")) priority = 95;
                            else if (name.Contains("5v") || name.Contains("5 v")) priority = 90;
                            if (priority > bestPlus5) { bestPlus5 = priority; exactPlus5 = sensor; }
                        }

                        // The order of the chain matters. A name with both "vccsa" and "soc
                        // voltage" stops at the first rule and scores 100. "vddcr soc" also scores
                        // 100 but is only reached when no system-agent term matched.
                        if (string.IsNullOrWhiteSpace(saVoltage) && value >= 0.5 && value <= 2.0)
                        {
                            int priority = 0;
                            if (name.Contains("vccsa") || name.Contains("system agent")) priority = 100;
                            else if (name.Contains("cpu sa") || name.Contains("sa voltage")) priority = 95;
                            else if (name.Contains("vddcr soc")) priority = 100;
                            else if (name.Contains("soc voltage")) priority = 95;
                            else if (name.Contains("uncore voltage")) priority = 80;
                            if (priority > bestSa) { bestSa = priority; exactSa = sensor; }
                        }

                        // The RAM and SA windows overlap (0.7–2.0 V), so one sensor could qualify
                        // for both. This block rule stops SoC and system-agent rails from being
                        // scored as RAM.
                        if (string.IsNullOrWhiteSpace(ramVoltage) && value >= 0.7 && value <= 2.2)
                        {
                            bool blocked = name.Contains("soc") || name.Contains("vddcr") || name.Contains("system agent") || name.Contains("vccsa");
                            if (!blocked)
                            {
                                int priority = 0;
                                // Exact standard DRAM names — highest priority
                                if (name.Contains("dram voltage")) priority = 100;
                                else if (name == "dram" || name.Contains("dimm voltage")) priority = 95;
                                else if (name.Contains("ddr voltage")) priority = 90;
                                else if (name.Contains("memory voltage")) priority = 90;
                                else if (name == "vddq" || name.Contains("dram vddq")) priority = 80;
                                else if (name.Contains("dimm") || name.Contains("dram") || name.Contains("ddr")) priority = 70;
                                if (priority > bestRam) { bestRam = priority; exactRam = sensor; }
                            }
                        }
                    }
                }
            }

            // Reads Value again when writing the result, and the HasValue check guards a reading
            // that has become null since the scan.
            if (string.IsNullOrWhiteSpace(plus12V) && exactPlus12 != null && exactPlus12.Value.HasValue)
                plus12V = $"{exactPlus12.Value.Value:0.000} V";

            if (string.IsNullOrWhiteSpace(plus5V) && exactPlus5 != null && exactPlus5.Value.HasValue)
                plus5V = $"{exactPlus5.Value.Value:0.000} V";

            if (string.IsNullOrWhiteSpace(ramVoltage) && exactRam != null && exactRam.Value.HasValue)
                ramVoltage = $"{exactRam.Value.Value:0.000} V";

            if (string.IsNullOrWhiteSpace(saVoltage) && exactSa != null && exactSa.Value.HasValue)
                saVoltage = $"{exactSa.Value.Value:0.000} V";
        }
    }
}
