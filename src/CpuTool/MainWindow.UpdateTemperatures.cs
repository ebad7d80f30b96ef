/*
 * Refreshes every hardware reading and rebuilds the cooling, GPU, CPU, motherboard and voltage
 * panels of the main window in one call. Sensor values from LibreHardwareMonitor flow into method
 * locals and into window fields shared with other code (fan strings, GPU values, overlay values,
 * packageTemp). Snapshot helpers and name-matching rules fill whatever the library leaves null or
 * zero. Most rows pass their label as the key to UpdateMaxValue, so each label is also its
 * max-tracking key. The info panel, network counters, overlay values and tray icons are updated
 * last, after every section has been rebuilt.
 */
using System;
using System.Linq;
using System.Windows;

using LibreHardwareMonitor.Hardware;
using AmdCpuSensorTest.AmdSensors;
using CpuTool.Overclock.OC.Amd;
namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Steps run in a fixed order. Hardware is refreshed before any reading. Sections are
        /// cleared before any AddSensor call. The fan fallbacks run before the cooling rows are
        /// built. The local function ApplyGpuSensorFallback, declared at the end, is called from
        /// inside the GPU loop. An empty text local means that no source has supplied that value
        /// yet.
        /// </summary>
        private void UpdateTemperatures()
        {
            // RefreshAllHardware is called first, so every sensor Value read below is read after
            // the refresh of this call.
            RefreshAllHardware();

            // maxClock holds the highest CPU clock seen during this call only. It starts at zero
            // on every call, unlike the maxCpuClock field. At the end it sets
            // overlayCpuClockValue, but only when it is positive.
            double maxClock = 0;

            // All five sections are emptied before any row is added, so each call rebuilds them
            // from scratch.
            ClearSection(cpuSection);
            ClearSection(gpuSection);
            ClearSection(coolingSection);
            ClearSection(motherboardSection);
            ClearSection(voltageSection);

            // Text locals start empty. Most later sources fill a text only while it is still empty
            // (the IsNullOrWhiteSpace tests), but some sources overwrite unconditionally.
            string cpuLoad = "";

            // Numeric locals start at zero. Tests such as packageTemp <= 0 treat zero as no
            // reading, and those tests decide whether the snapshot and laptop fallbacks run. This
            // local shadows the field of the same name, which is written back through
            // this.packageTemp only when the reading is valid.
            double packageTemp = 0;
            double coreMax = 0;
            string coreMaxText = "";

            string powerText = "";
            double powerValue = 0;

            string busClock = "";
            string cpuVoltage = "";
            string cpuCurrent = "";
            string cacheClock = "";

            string pCoreClock = "";
            string eCoreClock = "";

            string pCoreVoltage = "";
            string eCoreVoltage = "";
            string northBridgeVoltage = "";

            // These flags gate the P-Core and E-Core clock rows. Those rows are added only when a
            // matching CPU clock sensor was classified in the CPU sensor pass.
            bool hasPCore = false;
            bool hasECore = false;

            // Only the snapshot branches set this flag. The "CPU Clock" row is added only when it
            // is true, so a clock taken from library sensors alone does not produce that row.
            bool hasLiveDerivedCpuClock = false;

            // Set when any VRM, PCH, M.2 socket or CPU socket temperature is found in
            // sub-hardware. If it stays false, TryReadMotherboardTemperatureFallback runs after
            // the hardware loop.
            bool hasMbTemperatureReadings = false;

            // The four board voltage texts are filled from sub-hardware sensors and then passed by
            // ref to TryReadMotherboardVoltageFallback. Any still empty afterwards is set to "0
            // V", so the parse before each row always gets a number.
            string plus12Voltage = "";

            string plus5Voltage = "";

            string ramVoltage = "";

            string saVoltage = "";

            // These three fallbacks run before the cooling rows are built, so whatever they write
            // into the shared pump, case-fan and CPU-fan fields is shown in this refresh.
            TryReadMotherboardPumpFallback();
            TryReadMotherboardCaseFanFallback();
            TryReadMotherboardCpuFanFallback();

            // Dizüstü sistemlerde CPU fan satırı eksik olabiliyor; tüm hardware içindeki
            // RPM sensörlerinden CPU fanı kabul ettiklerimizi kullan.
            if (cpuFanRpm == "0 RPM" || string.IsNullOrWhiteSpace(cpuFanRpm))
            {
                // Walks every hardware item and its nested sub-hardware for a sensor that
                // IsLaptopCpuFanFallbackSensor accepts. Readings that are null, zero, negative or
                // above 20000 are skipped. The first accepted reading is rounded, e.g. 1450.6
                // becomes "1451 RPM", and is also stored as the overlay CPU fan value.
                if (computer != null)
                {
                    foreach (var hw in computer.Hardware)
                    {
                        foreach (var sub in EnumerateHardwareRecursive(hw))
                        {
                            foreach (var sensor in sub.Sensors)
                            {
                                if (!IsLaptopCpuFanFallbackSensor(sensor))
                                    continue;
                                var v = sensor.Value;
                                if (!v.HasValue)
                                    continue;
                                double rpm = v.Value;
                                if (rpm <= 0 || rpm > 20000)
                                    continue;
                                cpuFanRpm = rpm.ToString("0") + " RPM";
                                overlayCpuFanValue = rpm;
                                // This break leaves only the sensor loop. The checks after the
                                // sub-hardware and hardware loops end those loops once cpuFanRpm
                                // holds a non-zero text, so the first match across all hardware
                                // wins.
                                break;
                            }

                            if (cpuFanRpm != "0 RPM" && !string.IsNullOrWhiteSpace(cpuFanRpm))
                                break;
                        }
                        if (cpuFanRpm != "0 RPM" && !string.IsNullOrWhiteSpace(cpuFanRpm))
                            break;
                    }
                }
            }

            // When the RPM text starts with "0", as "0 RPM" does, the percent shown is forced to
            // "0%" so it matches a zero fan speed. Otherwise the shared cpuFanPercent text is used
            // as it stands.
            string cpuFanPctDisplay = cpuFanRpm.StartsWith("0") ? "0%" : cpuFanPercent;
            // The percent text is turned back into a number before max tracking: "45 %" loses the
            // "%" to give "45 ", Trim gives "45", and double.Parse gives 45. That number goes to
            // UpdateMaxValue under "CPU Fan %", and its result is shown with no decimals.
            // Formatting and parsing both use the current culture, so the round trip is
            // consistent.
            AddSensor(coolingSection, "CPU Fan %", cpuFanPctDisplay, UpdateMaxValue("CPU Fan %", double.Parse(cpuFanPctDisplay.Replace("%", "").Trim())).ToString("0") + " %", InfoBrush);

            // Same round trip for speed: " RPM" is removed from e.g. "1200 RPM", and 1200 goes to
            // UpdateMaxValue under "CPU Fan RPM".
            AddSensor(coolingSection, "CPU Fan RPM", cpuFanRpm, UpdateMaxValue("CPU Fan RPM", double.Parse(cpuFanRpm.Replace(" RPM", ""))).ToString("0") + " RPM", InfoBrush);

            AddSensor(coolingSection, "GPU Fan %", gpuFanPercent, UpdateMaxValue("GPU Fan %", double.Parse(gpuFanPercent.Replace("%", "").Trim())).ToString("0") + " %", InfoBrush);

            // GPU Fan RPM — yalnız gerçek bir fan hız (RPM) sensörü algılandıysa gösterilir.
            if (gpuFanRpmSensorDetected)
            {
                // gpuFanRpm is parsed only in this branch, so this row and its max key exist only
                // when gpuFanRpmSensorDetected is set.
                AddSensor(coolingSection, "GPU Fan RPM", gpuFanRpm, UpdateMaxValue("GPU Fan RPM", double.Parse(gpuFanRpm.Replace(" RPM", ""))).ToString("0") + " RPM", InfoBrush);
            }

            // Pump and case fan rows are built here from the shared fields, using the same
            // strip-and-parse pattern. The sub-hardware pass further down can change pumpRpm,
            // pumpPercent and caseFanRpm, but these rows are already built, so such changes appear
            // on the next call.
            AddSensor(coolingSection, "Pump %", pumpPercent, UpdateMaxValue("Pump %", double.Parse(pumpPercent.Replace("%", "").Trim())).ToString("0") + " %", InfoBrush);

            AddSensor(coolingSection, "Pump RPM", pumpRpm, UpdateMaxValue("Pump RPM", double.Parse(pumpRpm.Replace(" RPM", ""))).ToString("0") + " RPM", InfoBrush);

            AddSensor(coolingSection, "Case Fan RPM", caseFanRpm, UpdateMaxValue("Case Fan RPM", double.Parse(caseFanRpm.Replace(" RPM", ""))).ToString("0") + " RPM", InfoBrush);

            // LHM CPU donanımı bulunamazsa AMD legacy snapshot'a geri dön
            bool hasLhmCpuHw = computer.Hardware.Any(h => h.HardwareType == HardwareType.Cpu);
            // When the hardware list has no CPU entry at all, the legacy snapshot is requested
            // with true. It then becomes the only CPU source before the main loop. If it returns
            // null, this block does nothing.
            AmdCpuSensorSnapshot? modernFb = null;
            if (!hasLhmCpuHw)
            {
                modernFb = GetAmdLegacyFallbackSnapshot(true);
            }
            if (modernFb != null)
            {
                // Temperature is taken from package, then Tdie, then Tctl; the first non-null
                // value is used only if it is positive. For example, package null and Tdie 68.4
                // gives "68 °C" and an overlay value of 68.4.
                if ((modernFb.PackageTemperatureC ?? modernFb.TdieTemperatureC ?? modernFb.TctlTemperatureC) is float pt && pt > 0)
                {
                    packageTemp = pt;
                    packageTempText = packageTemp.ToString("0") + " °C";
                    overlayCpuTempValue = packageTemp;
                }

                // Clock is taken from peak, then average core, then effective clock. A positive
                // value sets currentCpuClock, marks the clock as live-derived (which enables the
                // "CPU Clock" row), and raises both maxCpuClock and maxClock.
                if ((modernFb.PeakClockMHz ?? modernFb.AverageCoreClockMHz ?? modernFb.EffectiveClockMHz) is float clockMhz && clockMhz > 0)
                {
                    currentCpuClock = clockMhz;
                    hasLiveDerivedCpuClock = true;
                    maxCpuClock = Math.Max(maxCpuClock, clockMhz);
                    maxClock = Math.Max(maxClock, clockMhz);
                }

                // Core voltage takes priority over VID, and the result is formatted with three
                // decimals, e.g. 1.2374 becomes "1.237 V".
                if ((modernFb.CoreVoltageV ?? modernFb.CoreVidV) is float voltage && voltage > 0)
                {
                    cpuVoltage = voltage.ToString("0.000") + " V";
                }

                if (modernFb.BusClockMHz is float bmhz && bmhz > 0)
                {
                    busClock = bmhz.ToString("0.0") + " MHz";
                }

                if (modernFb.PackagePowerW is float packagePower && packagePower > 0)
                {
                    powerValue = packagePower;
                    powerText = powerValue.ToString("0.0") + " W";
                    overlayCpuPowerValue = powerValue;
                }

                // Total load is taken even when it is zero, unlike the other snapshot fields here,
                // which must be positive.
                if (modernFb.TotalLoadPercent is float totalLoad)
                {
                    cpuSensorLoad = totalLoad;
                    cpuLoad = cpuSensorLoad.ToString("0") + " %";
                    overlayCpuLoadValue = cpuSensorLoad;
                }
            }

            // Main pass over the top-level hardware. Each item is handled in turn for storage
            // temperature, GPU sensors, CPU sensors and the snapshot fallbacks. Then the CPU rows
            // are added and sub-hardware is read for fans, motherboard temperatures and board
            // voltages. Locals such as packageTemp, powerText and busClock are not reset between
            // items, so each item sees what earlier items left.
            foreach (var hardware in computer.Hardware)
            {
                foreach (IHardware child in EnumerateHardwareRecursive(hardware))
                {
                    foreach (var sensor in child.Sensors)
                    {
                        // Every sensor of this item and of its nested sub-hardware is first
                        // offered to AddOtherSensorIfUseful, before any type-specific handling
                        // below.
                        AddOtherSensorIfUseful(child, sensor);
                    }
                }

                // SSD/Storage temperature
                if (hardware.HardwareType == HardwareType.Storage)
                {
                    // Only a few exact lower-cased names count as the drive temperature, e.g.
                    // "Composite Temperature" becomes "composite temperature" and matches. Names
                    // containing limit words are excluded. Each match overwrites ssdTempValue and
                    // ssdTemp, so the last matching sensor across all storage devices is shown.
                    foreach (var sensor in EnumerateSensorsRecursive(hardware))
                    {
                        if (sensor.SensorType == SensorType.Temperature && sensor.Value.HasValue)
                        {
                            string name = sensor.Name.ToLower();
                            bool isStorageTemp = (name == "composite temperature" || name == "composite" ||
                                                   name == "temperature" || name == "drive temperature");
                            bool isLimit = name.Contains("critical") || name.Contains("warning") ||
                                          name.Contains("limit") || name.Contains("threshold") ||
                                          name.Contains("maximum") || name.Contains("max");
                            if (isStorageTemp && !isLimit)
                            {
                                ssdTempValue = sensor.Value.Value;
                                ssdTemp = ssdTempValue.ToString("0") + " °C";
                            }
                        }
                    }
                }

                // The preferred GPU is looked up again for every hardware item. When it is null,
                // every GPU item is processed and later ones overwrite the shared GPU fields set
                // by earlier ones. Otherwise only the item that is reference-equal to it is
                // processed.
                IHardware? preferredGpu = GetPreferredMonitoringGpu();
                if (IsGpuHardware(hardware))
                {
                    if (preferredGpu == null || ReferenceEquals(hardware, preferredGpu))
                    {
                    // isAmdGpuDetected is set from the GpuAmd hardware type or from "radeon" or
                    // "amd" in the lower-cased name. It decides whether the native hot-spot query
                    // further down is tried.
                    overlayGpuName = hardware.Name;

                    // AMD GPU detection
                    isAmdGpuDetected = hardware.HardwareType == HardwareType.GpuAmd ||
                                      hardware.Name.ToLowerInvariant().Contains("radeon") ||
                                      hardware.Name.ToLowerInvariant().Contains("amd");

                    // Reset GPU sensor fallback trackers so the fallbacks can fill in missing data
                    gpuLoadValue = -1;
                    // Load and hot spot are reset to -1 and "N/A" for this GPU. The -1 lets
                    // ApplyGpuSensorFallback take the first core-load sensor it sees. A hot spot
                    // that is still not positive after every source leaves the Hot Spot row out.
                    // Other GPU fields are not reset, so they keep their previous values when no
                    // sensor sets them.
                    gpuLoad = "N/A";
                    gpuHotSpotTempValue = -1;
                    gpuHotSpotTemp = "N/A";

                    // Each sensor goes through ReadGpuSensor first and then
                    // ApplyGpuSensorFallback. For any field the name-matching fallback recognises,
                    // its value is applied last for that sensor.
                    foreach (var sensor in EnumerateSensorsRecursive(hardware))
                    {
                        ReadGpuSensor(sensor);
                        ApplyGpuSensorFallback(sensor);
                    }

                    // Values from DetectAmdGpuSensors then override the sensor loop field by
                    // field, but only for fields that have a value. A null detection leaves
                    // everything as the loop set it.
                    var amdDetection = DetectAmdGpuSensors(hardware);

                    if (amdDetection != null)
                    {
                        if (amdDetection.TotalLoad.HasValue)
                        {
                            gpuLoadValue = amdDetection.TotalLoad.Value;
                            gpuLoad = gpuLoadValue.ToString("0") + " %";
                        }

                        if (amdDetection.CoreTemperature.HasValue)
                        {
                            gpuCoreTempValue = amdDetection.CoreTemperature.Value;
                            gpuCoreTemp = gpuCoreTempValue.ToString("0") + " °C";
                        }

                        if (amdDetection.MemoryTemperature.HasValue)
                        {
                            gpuMemTempValue = amdDetection.MemoryTemperature.Value;
                            gpuMemTemp = gpuMemTempValue.ToString("0") + " °C";
                        }

                        if (amdDetection.HotSpotTemperature.HasValue)
                        {
                            gpuHotSpotTempValue = amdDetection.HotSpotTemperature.Value;
                            gpuHotSpotTemp = gpuHotSpotTempValue.ToString("0") + " °C";
                        }

                        if (amdDetection.BoardPower.HasValue)
                        {
                            gpuPowerValue = amdDetection.BoardPower.Value;
                            gpuPower = gpuPowerValue.ToString("0.0") + " W";
                        }

                        if (amdDetection.CoreClock.HasValue)
                        {
                            gpuCoreClock = amdDetection.CoreClock.Value.ToString("0") + " MHz";
                        }

                        if (amdDetection.MemoryClock.HasValue)
                        {
                            gpuMemClock = amdDetection.MemoryClock.Value.ToString("0") + " MHz";
                        }

                        if (amdDetection.CoreVoltage.HasValue)
                        {
                            gpuVoltage = amdDetection.CoreVoltage.Value.ToString("0.000") + " V";
                        }

                        // The detected fan RPM also feeds overlayGpuFanValue. The detected fan
                        // percent is written as "NN %", with a space before the sign.
                        if (amdDetection.FanRpm.HasValue)
                        {
                            gpuFanRpm = amdDetection.FanRpm.Value.ToString("0") + " RPM";
                            overlayGpuFanValue = amdDetection.FanRpm.Value;
                        }

                        if (amdDetection.FanPercent.HasValue)
                        {
                            gpuFanPercent = amdDetection.FanPercent.Value.ToString("0") + " %";
                        }
                    }

                    // The native hot-spot query runs only when isAmdGpuDetected is set and no
                    // positive hot spot exists yet. Its reading is accepted only when the call
                    // returns 0 and the value is strictly between 0 and 220. A missing library or
                    // a missing entry point is caught and ignored; any other exception is not
                    // caught here.
                    if (isAmdGpuDetected && gpuHotSpotTempValue <= 0)
                    {
                        try
                        {
                            if (ADLXNative.FenroVioAdlxGetGpuHotspotTemperature(out double hotSpotTemp) == 0 &&
                                hotSpotTemp > 0 &&
                                hotSpotTemp < 220)
                            {
                                gpuHotSpotTempValue = hotSpotTemp;
                                gpuHotSpotTemp = gpuHotSpotTempValue.ToString("0") + " °C";
                            }
                        }
                        catch (DllNotFoundException)
                        {
                        }
                        catch (EntryPointNotFoundException)
                        {
                        }
                    }

                    // NVIDIA HotSpot fallback when LHM provides no hotspot sensor
                    bool isNvidiaGpu = hardware.HardwareType == HardwareType.GpuNvidia ||
                        hardware.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                        hardware.Name.Contains("GeForce", StringComparison.OrdinalIgnoreCase);
                    // For a GPU matched by the GpuNvidia type or by "NVIDIA" or "GeForce" in its
                    // name (case-insensitive), the TryRead fallback is asked only when no positive
                    // hot spot exists yet. Its value is used without a range check.
                    if (isNvidiaGpu && gpuHotSpotTempValue <= 0 && NvidiaPawnIoHotSpotFallback.TryRead(hardware.Name, out double nonHotSpot))
                    {
                        gpuHotSpotTempValue = nonHotSpot;
                        gpuHotSpotTemp = gpuHotSpotTempValue.ToString("0") + " °C";
                    }

                    // The GPU rows use the numeric fields for colour and max tracking. The
                    // memory-temperature row is always added, while the hot-spot row needs a
                    // positive value.
                    AddSensor(gpuSection, "GPU Load", gpuLoad, UpdateMaxValue("GPU Load", gpuLoadValue).ToString("0") + " %", GetCoreUsageBrush(gpuLoadValue));
                    AddSensor(gpuSection, "GPU Core Temp", gpuCoreTemp, UpdateMaxValue("GPU Core Temp", gpuCoreTempValue).ToString("0") + " °C", GetTemperatureBrush(gpuCoreTempValue));

                    AddSensor(gpuSection, "GPU Memory Temp", gpuMemTemp, UpdateMaxValue("GPU Memory Temp", gpuMemTempValue).ToString("0") + " °C", GetTemperatureBrush(gpuMemTempValue));

                    if (gpuHotSpotTempValue > 0)
                    {
                        AddSensor(gpuSection, "GPU Hot Spot", gpuHotSpotTemp, UpdateMaxValue("GPU Hot Spot", gpuHotSpotTempValue).ToString("0") + " °C", GetTemperatureBrush(gpuHotSpotTempValue));
                    }

                    AddSensor(gpuSection, "GPU Power", gpuPower, UpdateMaxValue("GPU Power", gpuPowerValue).ToString("0.0") + " W", GetGpuPowerBrush(gpuPowerValue));

                        // The clock rows are max-tracked by parsing their "NNN MHz" text with
                        // ParseValue, because no numeric clock field is kept.
                        AddSensor(gpuSection, "GPU Core Clock", gpuCoreClock, UpdateMaxValue("GPU Core Clock", ParseValue(gpuCoreClock)).ToString("0") + " MHz", InfoBrush);

                        AddSensor(gpuSection, "GPU Memory Clock", gpuMemClock, UpdateMaxValue("GPU Memory Clock", ParseValue(gpuMemClock)).ToString("0") + " MHz", InfoBrush);
                    }
                }

                if (hardware.HardwareType == HardwareType.Cpu)
                {
                    // Core temperatures go into coreTemps in the order the core-temperature
                    // sensors appear, one slot each, and stop when the array is full. Slots beyond
                    // the sensor count keep older values, and nothing is written if coreTemps is
                    // null. For example, 8 slots and 6 sensors fill slots 0 to 5.
                    int cpuCoreTempSlot = 0;
                    foreach (var sensor in hardware.Sensors)
                    {
                        if (IsCpuCoreTempSensor(sensor) && sensor.Value.HasValue && coreTemps != null && cpuCoreTempSlot < coreTemps.Length)
                        {
                            coreTemps[cpuCoreTempSlot] = sensor.Value.Value;
                            cpuCoreTempSlot++;
                        }
                    }
                }

                // Second pass over this item's direct sensors only, not its sub-hardware. Each
                // supported type is formatted into value. Any other type reaches default, whose
                // continue skips the CPU classification below.
                foreach (var sensor in hardware.Sensors)
                {
                    if (!sensor.Value.HasValue)
                        continue;

                    string value = "";

                    switch (sensor.SensorType)
                    {
                        case SensorType.Temperature:
                            value = sensor.Value.Value.ToString("0") + " °C";
                            break;

                        case SensorType.Voltage:
                            value = sensor.Value.Value.ToString("0.000") + " V";
                            break;

                        case SensorType.Fan:
                            value = sensor.Value.Value.ToString("0") + " RPM";
                            break;

                        case SensorType.Power:
                            value = sensor.Value.Value.ToString("0.0") + " W";
                            break;

                        case SensorType.Clock:
                            value = sensor.Value.Value.ToString("0") + " MHz";

                            // For a CPU clock sensor, currentCpuClock ends up holding the last
                            // such sensor in order, while maxClock and maxCpuClock keep the
                            // highest. For example, clocks of 4200, 4650 and 3900 leave current at
                            // 3900 and both maxima at 4650.
                            if (hardware.HardwareType == HardwareType.Cpu && IsCpuClockSensor(sensor))
                            {
                                currentCpuClock = sensor.Value.Value;
                                if (currentCpuClock > maxClock)
                                    maxClock = currentCpuClock;
                                if (currentCpuClock > maxCpuClock)
                                    maxCpuClock = currentCpuClock;
                            }

                            break;

                        case SensorType.Load:
                            value = sensor.Value.Value.ToString("0") + " %";
                            break;

                        case SensorType.Control:
                            value = sensor.Value.Value.ToString("0") + " %";
                            break;

                        case SensorType.Factor:
                            value = sensor.Value.Value.ToString("0");
                            break;

                        case SensorType.Current:
                            value = sensor.Value.Value.ToString("0.0") + " A";
                            break;

                        default:
                            continue;
                    }

                    // CPU-only classification. The checks are separate if statements, so one
                    // sensor can fill more than one role.
                    if (hardware.HardwareType == HardwareType.Cpu)
                    {
                        if (IsCpuTotalLoadSensor(sensor))
                        {
                            cpuSensorLoad = sensor.Value.Value;
                            overlayCpuLoadValue = cpuSensorLoad;
                            cpuLoad = cpuSensorLoad.ToString("0") + " %";
                        }

                        if (IsCpuPackageTempSensor(sensor))
                        {
                            packageTemp = sensor.Value.Value;
                            overlayCpuTempValue = packageTemp;
                            packageTempText = packageTemp.ToString("0") + " °C";
                        }

                        // When core max arrives while no package temperature is set, its text and
                        // value stand in for the package display and the overlay. The local
                        // packageTemp stays zero, however, so the later fallbacks still look for a
                        // real package temperature and replace the text if they find one.
                        if (IsCpuCoreMaxTempSensor(sensor))
                        {
                            coreMaxText = sensor.Value.Value.ToString("0") + " °C";
                            coreMax = sensor.Value.Value;

                            // Laptop fallback: Package Temp sensoru yoksa Core Max'ı görüntüle
                            if (packageTemp <= 0)
                            {
                                overlayCpuTempValue = coreMax;
                                packageTempText = coreMaxText;
                            }
                        }

                        if (IsCpuPowerSensor(sensor))
                        {
                            powerValue = sensor.Value.Value;
                            overlayCpuPowerValue = powerValue;
                            powerText = powerValue.ToString("0.0") + " W";
                        }

                        // Within this chain a sensor takes only its first matching role, tested in
                        // order: bus, P-core, E-core, cache, then generic CPU clock.
                        if (sensor.SensorType == SensorType.Clock)
                        {
                            // BusSpeed sensörü yalnız busClock'a yazılır; P-Core/E-Core saatleriyle karışmaz.
                            if (IsBusClockSensor(sensor))
                            {
                                // The bus clock keeps one decimal, e.g. 99.8 becomes "99.8 MHz",
                                // while the other clocks reuse value, which has none.
                                busClock = sensor.Value.Value.ToString("0.0") + " MHz";
                            }
                            else if (IsPCoreClockSensor(sensor))
                            {
                                pCoreClock = value;
                                hasPCore = true;
                            }
                            else if (IsECoreClockSensor(sensor))
                            {
                                eCoreClock = value;
                                hasECore = true;
                            }
                            else if (IsCacheClockSensor(sensor))
                            {
                                cacheClock = value;
                            }
                            else if (IsCpuClockSensor(sensor))
                            {
                                currentCpuClock = sensor.Value.Value;

                                if (currentCpuClock > maxCpuClock)
                                {
                                    maxCpuClock = currentCpuClock;
                                }
                            }
                        }

                        // The generic CPU voltage is tested first. P-core and E-core voltages are
                        // taken only from sensors that did not match as CPU voltage.
                        if (sensor.SensorType == SensorType.Voltage)
                        {
                            if (IsCpuVoltageSensor(sensor))
                            {
                                cpuVoltage = value;
                            }
                            else if (IsPCoreVoltageSensor(sensor))
                            {
                                pCoreVoltage = value;
                            }
                            else if (IsECoreVoltageSensor(sensor))
                            {
                                eCoreVoltage = value;
                            }
                        }

                        if (IsCpuCurrentSensor(sensor))
                        {
                            cpuCurrent = value;
                        }
                    }
                }

                if (hardware.HardwareType == HardwareType.Cpu)
                {
                    // After the library sensors, DetectAmdCpuSensors overrides package
                    // temperature, core max, power, voltage and highest clock whenever it has
                    // them. It fills load, bus clock, cache clock and current only when those are
                    // still empty.
                    var amdDetection = DetectAmdCpuSensors(hardware);

                    if (amdDetection != null)
                    {
                        if (amdDetection.PackageTemperature.HasValue)
                        {
                            packageTemp = amdDetection.PackageTemperature.Value;
                            packageTempText = packageTemp.ToString("0") + " °C";
                            overlayCpuTempValue = packageTemp;
                        }

                        if (amdDetection.CoreMaxTemperature.HasValue)
                        {
                            coreMax = amdDetection.CoreMaxTemperature.Value;
                            coreMaxText = coreMax.ToString("0") + " °C";
                        }

                        if (amdDetection.PackagePower.HasValue)
                        {
                            powerValue = amdDetection.PackagePower.Value;
                            powerText = powerValue.ToString("0.0") + " W";
                            overlayCpuPowerValue = powerValue;
                        }

                        // cpuLoad is still empty here only when no total-load sensor, and no
                        // snapshot before the loop, set it.
                        if (amdDetection.TotalLoad.HasValue && string.IsNullOrWhiteSpace(cpuLoad))
                        {
                            cpuSensorLoad = (float)amdDetection.TotalLoad.Value;
                            cpuLoad = cpuSensorLoad.ToString("0") + " %";
                            overlayCpuLoadValue = cpuSensorLoad;
                        }

                        if (amdDetection.CoreVoltage.HasValue)
                        {
                            cpuVoltage = amdDetection.CoreVoltage.Value.ToString("0.000") + " V";
                        }

                        // The highest core clock becomes currentCpuClock and raises both maxima,
                        // but it does not set hasLiveDerivedCpuClock, so it alone does not show
                        // the "CPU Clock" row.
                        if (amdDetection.HighestCoreClock.HasValue)
                        {
                            double highestClock = amdDetection.HighestCoreClock.Value;
                            currentCpuClock = highestClock;
                            maxClock = Math.Max(maxClock, highestClock);
                            maxCpuClock = Math.Max(maxCpuClock, highestClock);
                        }

                        if (string.IsNullOrWhiteSpace(busClock) && amdDetection.BusClock.HasValue)
                        {
                            busClock = amdDetection.BusClock.Value.ToString("0.0") + " MHz";
                        }

                        if (string.IsNullOrWhiteSpace(cacheClock) && amdDetection.CacheClock.HasValue)
                        {
                            cacheClock = amdDetection.CacheClock.Value.ToString("0") + " MHz";
                        }

                        if (string.IsNullOrWhiteSpace(cpuCurrent) && amdDetection.CpuCurrent.HasValue)
                        {
                            cpuCurrent = amdDetection.CpuCurrent.Value.ToString("0.0") + " A";
                        }
                    }
                }

                // AMD CPU: LHM değerleri eksikse legacy snapshot ile tamamla.
                if (hardware.HardwareType == HardwareType.Cpu && IsAmdCpuHardware(hardware))
                {
                    // needsFb is true when temperature, power, clock or voltage is missing (zero,
                    // NaN or empty), and it is passed to the snapshot getter. Each snapshot field
                    // below is still applied only to a value that is missing. maxCpuClock is not a
                    // local, so this method never resets it, and once it is positive it no longer
                    // counts as missing.
                    bool needsFb =
                        packageTemp <= 0 || double.IsNaN(packageTemp) ||
                        powerValue <= 0 ||
                        maxCpuClock <= 0 ||
                        string.IsNullOrWhiteSpace(cpuVoltage);

                    var fb = GetAmdLegacyFallbackSnapshot(needsFb);
                    if (fb != null)
                    {
                        if (packageTemp <= 0 || double.IsNaN(packageTemp))
                        {
                            if ((fb.PackageTemperatureC ?? fb.TdieTemperatureC ?? fb.TctlTemperatureC) is float fallbackTemp && fallbackTemp > 0)
                            {
                                packageTemp = fallbackTemp;
                                packageTempText = packageTemp.ToString("0") + " °C";
                                overlayCpuTempValue = packageTemp;
                            }
                        }

                        if (coreMax <= 0)
                        {
                            // Core max comes from the CCD maximum, or else from the highest
                            // non-null per-core temperature. DefaultIfEmpty(0f) turns a list of
                            // only nulls into 0, which then fails the positive test. For example,
                            // [null, 61.5, 64.0] gives 64.
                            double? tm = fb.CcdMaxTemperatureC;
                            if (!tm.HasValue && fb.CoreTemperaturesC is { Count: > 0 })
                            {
                                tm = fb.CoreTemperaturesC.Where(x => x.HasValue).Select(x => x.Value).DefaultIfEmpty(0f).Max();
                            }

                            if (tm is double mx && mx > 0)
                            {
                                coreMax = mx;
                                coreMaxText = coreMax.ToString("0") + " °C";
                            }
                        }

                        if (powerValue <= 0 && fb.PackagePowerW is float pf)
                        {
                            if (pf > 0)
                            {
                                powerValue = pf;
                                powerText = powerValue.ToString("0.0") + " W";
                                overlayCpuPowerValue = powerValue;
                            }
                        }

                        if (maxCpuClock <= 0)
                        {
                            if ((fb.PeakClockMHz ?? fb.AverageCoreClockMHz ?? fb.EffectiveClockMHz) is float mclk && mclk > 0)
                            {
                                currentCpuClock = mclk;
                                hasLiveDerivedCpuClock = true;
                                maxClock = Math.Max(maxClock, mclk);
                                maxCpuClock = Math.Max(maxCpuClock, mclk);
                            }
                        }

                        if (string.IsNullOrWhiteSpace(cpuVoltage) && (fb.CoreVoltageV ?? fb.CoreVidV) is float voltage && voltage > 0)
                        {
                            cpuVoltage = voltage.ToString("0.000") + " V";
                        }

                        // The northbridge voltage is applied whenever it is positive, whatever
                        // needsFb is. It is the only source of the "NB Voltage" row.
                        if (fb.NorthbridgeVoltageV is float nbf)
                        {
                            if (nbf > 0)
                            {
                                northBridgeVoltage = nbf.ToString("0.000") + " V";
                            }
                        }

                        if (string.IsNullOrWhiteSpace(busClock) && fb.BusClockMHz is float bfmhz)
                        {
                            if (bfmhz > 0)
                            {
                                busClock = bfmhz.ToString("0.0") + " MHz";
                            }
                        }
                    }
                }

                // Intel CPU: LHM değerleri eksikse legacy snapshot ile tamamla.
                if (hardware.HardwareType == HardwareType.Cpu && IsIntelCpuHardware(hardware))
                {
                    // Unlike the AMD check, this one does not include voltage. The snapshot values
                    // are doubles, and each is taken whenever it is non-null and the value is
                    // missing, with no positive test. Its clock also does not set
                    // hasLiveDerivedCpuClock.
                    bool intelLegacyIssue =
                        packageTemp <= 0 || double.IsNaN(packageTemp) ||
                        maxCpuClock <= 0 ||
                        powerValue <= 0;

                    var intelFb = GetIntelLegacyFallbackSnapshot(hardware, intelLegacyIssue);
                    if (intelFb != null)
                    {
                        if (packageTemp <= 0 || double.IsNaN(packageTemp))
                        {
                            if (intelFb.PackageTemperatureC is double tIntel)
                            {
                                packageTemp = tIntel;
                                packageTempText = packageTemp.ToString("0") + " °C";
                                overlayCpuTempValue = packageTemp;
                            }
                        }

                        if (coreMax <= 0 && intelFb.CoreMaxTemperatureC is double coreIntelMx)
                        {
                            coreMax = coreIntelMx;
                            coreMaxText = coreMax.ToString("0") + " °C";
                        }

                        if (powerValue <= 0 && intelFb.PackagePowerW is double pIntel)
                        {
                            powerValue = pIntel;
                            powerText = powerValue.ToString("0.0") + " W";
                            overlayCpuPowerValue = pIntel;
                        }

                        if (maxCpuClock <= 0 && intelFb.MaxCoreClockMHz is double maxMhzIntel)
                        {
                            currentCpuClock = maxMhzIntel;
                            maxClock = Math.Max(maxClock, maxMhzIntel);
                            maxCpuClock = Math.Max(maxCpuClock, maxMhzIntel);
                        }

                        // Physical core temperatures overwrite coreTemps up to the shorter of the
                        // two lengths, skipping null entries, so they replace what the sensor pass
                        // wrote. For example, 8 slots and 6 readings replace slots 0 to 5 and
                        // leave 6 and 7 as they were.
                        if (coreTemps != null && intelFb.PhysicalCoreTemperaturesC is { Count: > 0 })
                        {
                            int lim = Math.Min(coreTemps.Length, intelFb.PhysicalCoreTemperaturesC.Count);
                            for (int i = 0; i < lim; i++)
                            {
                                if (intelFb.PhysicalCoreTemperaturesC[i] is double coreTemp)
                                    coreTemps[i] = (float)coreTemp;
                            }
                        }
                    }
                }

                // Laptop fallback: paket sıcaklığı yoksa CPU donanımından kaba ölçüm al.
                if (packageTemp <= 0 || double.IsNaN(packageTemp))
                {
                    // Last source for the package temperature: the first CPU item whose
                    // GetLaptopCpuTemperatureFallback returns a positive value supplies it, and
                    // the search stops there.
                    if (computer != null)
                    {
                        foreach (var outerHw in computer.Hardware)
                        {
                            if (outerHw.HardwareType != HardwareType.Cpu)
                                continue;

                            double? fbT = GetLaptopCpuTemperatureFallback(outerHw);
                            if (fbT is double fallbackTemp && fallbackTemp > 0)
                            {
                                packageTemp = fallbackTemp;
                                packageTempText = packageTemp.ToString("0") + " °C";
                                overlayCpuTempValue = packageTemp;
                                break;
                            }
                        }
                    }
                }

                // The field is updated only with a positive, non-NaN reading, so a refresh with no
                // temperature keeps the last stored value.
                if (packageTemp > 0 && !double.IsNaN(packageTemp))
                {
                    this.packageTemp = (float)packageTemp;
                }

                // Empty texts show "0 °C", "0.0 W" or "0 %", while the numeric locals, which may
                // be zero, go to UpdateMaxValue and the brush helpers. These calls sit inside the
                // hardware loop, so they run once for each top-level hardware item with the values
                // gathered so far.
                AddSensor(cpuSection, "Package Temp", string.IsNullOrWhiteSpace(packageTempText) ? "0 °C" : packageTempText, UpdateMaxValue("Package Temp", packageTemp).ToString("0") + " °C", GetTemperatureBrush(packageTemp));

                AddSensor(cpuSection, "Core Max", string.IsNullOrWhiteSpace(coreMaxText) ? "0 °C" : coreMaxText, UpdateMaxValue("Core Max", coreMax).ToString("0") + " °C", GetTemperatureBrush(coreMax));

                AddSensor(cpuSection, "CPU Power", string.IsNullOrWhiteSpace(powerText) ? "0.0 W" : powerText, UpdateMaxValue("CPU Power", powerValue).ToString("0.0") + " W", GetPowerBrush(powerValue));

                AddSensor(cpuSection, "CPU Usage", string.IsNullOrWhiteSpace(cpuLoad) ? "0 %" : cpuLoad, UpdateMaxValue("CPU Usage", cpuSensorLoad).ToString("0") + " %", GetCoreUsageBrush(cpuSensorLoad));

                // This row needs a clock that a snapshot supplied, and it tracks its max under
                // "CPU Clock" from currentCpuClock.
                if (hasLiveDerivedCpuClock && currentCpuClock > 0)
                {
                    AddSensor(
                        cpuSection,
                        "CPU Clock",
                        currentCpuClock.ToString("0") + " MHz",
                        UpdateMaxValue("CPU Clock", currentCpuClock).ToString("0") + " MHz",
                        InfoBrush);
                }

                // The bus, current, cache, P-core and E-core rows appear only when their text was
                // set. Each text is parsed back by stripping its unit, e.g. "99.8 MHz" gives 99.8.
                // The bus and current maxima are shown with one decimal, the clocks with none.
                if (!string.IsNullOrWhiteSpace(busClock))
                {
                    AddSensor(
                        cpuSection,
                        "Bus Speed",
                        busClock,
                       UpdateMaxValue("Bus Speed", double.Parse(busClock.Replace(" MHz", ""))).ToString("0.0") + " MHz",
                        InfoBrush);
                }

                if (!string.IsNullOrWhiteSpace(cpuCurrent))
                {
                    AddSensor(
                        cpuSection,
                        "VR Out",
                        cpuCurrent,
                       UpdateMaxValue("VR Out", double.Parse(cpuCurrent.Replace(" A", ""))).ToString("0.0") + " A",
                        InfoBrush);
                }

                if (!string.IsNullOrWhiteSpace(cacheClock))
                {
                    AddSensor(
                        cpuSection,
                        "LLC Clock",
                        cacheClock,
                        UpdateMaxValue("LLC Clock", double.Parse(cacheClock.Replace(" MHz", ""))).ToString("0") + " MHz",
                        InfoBrush);
                }

                if (hasPCore)
                {
                    AddSensor(
                        cpuSection,
                        "P-Core Clock",
                        pCoreClock,
                        UpdateMaxValue("P-Core Clock", double.Parse(pCoreClock.Replace(" MHz", ""))).ToString("0") + " MHz",
                        InfoBrush);
                }

                if (hasECore)
                {
                    AddSensor(
                        cpuSection,
                        "E-Core Clock",
                        eCoreClock,
                        UpdateMaxValue("E-Core Clock", double.Parse(eCoreClock.Replace(" MHz", ""))).ToString("0") + " MHz",
                        InfoBrush);
                }

                // Each sub-hardware item is updated here before its sensors are read for fan
                // speeds, motherboard temperatures and board voltages. Only temperature, voltage,
                // fan, control, clock and current sensors get past the switch.
                foreach (IHardware sub in hardware.SubHardware)
                {
                    sub.Update();

                    foreach (var sensor in sub.Sensors)
                    {
                        if (!sensor.Value.HasValue) continue;

                        string value = "";

                        switch (sensor.SensorType)
                        {
                            case SensorType.Temperature:
                                value = sensor.Value.Value.ToString("0") + " °C";
                                break;

                            case SensorType.Voltage:
                                value = sensor.Value.Value.ToString("0.000") + " V";
                                break;

                            case SensorType.Fan:
                                value = sensor.Value.Value.ToString("0") + " RPM";
                                break;

                            case SensorType.Control:
                                value = sensor.Value.Value.ToString("0") + " %";
                                break;

                            case SensorType.Clock:
                                value = sensor.Value.Value.ToString("0") + " MHz";
                                break;

                            case SensorType.Current:
                                value = sensor.Value.Value.ToString("0.0") + " A";
                                break;

                            default:
                                continue;
                        }

                        // name is the lower-cased copy used by the substring rules below; the
                        // exact-name checks compare the original casing.
                        string name = sensor.Name.ToLower();

                        // Exact names are tried first: "CPU Fan", "Pump Fan" and "System Fan #2".
                        // A Fan sensor gives the RPM text and a Control sensor gives the percent
                        // text. Pump and case-fan matches also set their detected flags.
                        if (sensor.Name == "CPU Fan" && sensor.SensorType == SensorType.Fan)
                        {
                            cpuFanRpm = value;
                            overlayCpuFanValue = ParseValue(cpuFanRpm);
                        }
                        else if (sensor.Name == "CPU Fan" && sensor.SensorType == SensorType.Control)
                        {
                            cpuFanPercent = value;
                        }
                        else if (sensor.Name == "Pump Fan" && sensor.SensorType == SensorType.Fan)
                        {
                            pumpSensorDetected = true;
                            pumpRpm = value;
                        }
                        else if (sensor.Name == "Pump Fan" && sensor.SensorType == SensorType.Control)
                        {
                            pumpSensorDetected = true;
                            pumpPercent = value;
                        }
                        else if (sensor.Name == "System Fan #2" && sensor.SensorType == SensorType.Fan)
                        {
                            caseFanSensorDetected = true;
                            caseFanRpm = value;
                        }
                        else if (sensor.Name == "System Fan #2" && sensor.SensorType == SensorType.Control)
                        {
                            caseFanSensorDetected = true;
                            caseFanPercent = value;
                        }

                        // The substring rules fill a field only while it is empty or zero ("N/A"
                        // also counts for the case percent), so an exact-name match or an earlier
                        // sensor keeps priority. For example, "CHA FAN 3" becomes "cha fan 3" and
                        // fills caseFanRpm when that holds "0 RPM".
                        if ((caseFanPercent == "N/A" || caseFanPercent == "0 %" || string.IsNullOrWhiteSpace(caseFanPercent)) &&
                            sensor.SensorType == SensorType.Control)
                        {
                            if (name.Contains("system fan") || name.Contains("sys fan") ||
                                name.Contains("chassis fan") || name.Contains("cha fan") ||
                                name.Contains("case fan") || name.Contains("fan #2") ||
                                name.Contains("fan #3") || name.Contains("fan #4") ||
                                name.Contains("fan 2") || name.Contains("fan 3") ||
                                name.Contains("fan 4"))
                            {
                                caseFanSensorDetected = true;
                                caseFanPercent = value;
                            }
                        }

                        if ((cpuFanRpm == "0 RPM" || string.IsNullOrWhiteSpace(cpuFanRpm)) && sensor.SensorType == SensorType.Fan && name.Contains("cpu") && name.Contains("fan"))
                        {
                            cpuFanRpm = value;
                        }

                        if ((cpuFanPercent == "0 %" || string.IsNullOrWhiteSpace(cpuFanPercent)) && sensor.SensorType == SensorType.Control && name.Contains("cpu") && name.Contains("fan"))
                        {
                            cpuFanPercent = value;
                        }

                        if ((pumpRpm == "0 RPM" || string.IsNullOrWhiteSpace(pumpRpm)) &&
                            sensor.SensorType == SensorType.Fan &&
                            (name.Contains("pump") || name.Contains("aio") || name.Contains("water")))
                        {
                            pumpSensorDetected = true;
                            pumpRpm = value;
                        }

                        if ((pumpPercent == "0 %" || string.IsNullOrWhiteSpace(pumpPercent)) &&
                            sensor.SensorType == SensorType.Control &&
                            (name.Contains("pump") || name.Contains("aio") || name.Contains("water")))
                        {
                            pumpSensorDetected = true;
                            pumpPercent = value;
                        }

                        if ((caseFanRpm == "0 RPM" || string.IsNullOrWhiteSpace(caseFanRpm)) &&
                            sensor.SensorType == SensorType.Fan &&
                            (name.Contains("system fan") || name.Contains("sys fan") ||
                             name.Contains("chassis fan") || name.Contains("cha fan") ||
                             name.Contains("case fan") || name.Contains("fan #2") ||
                             name.Contains("fan #3") || name.Contains("fan #4") ||
                             name.Contains("fan 2") || name.Contains("fan 3") || name.Contains("fan 4")))
                        {
                            caseFanRpm = value;
                        }

                        // VRM and PCH form an else-if pair, so one sensor yields at most one of
                        // them. The M.2 socket and CPU socket checks are separate, so they can add
                        // rows for the same sensor.
                        if (IsVrmTemperatureSensor(sensor))
                        {
                            double vrm = sensor.Value.Value;
                            AddSensor(motherboardSection, "VRM MOS", vrm.ToString("0") + " °C", UpdateMaxValue("VRM MOS", vrm).ToString("0") + " °C", GetTemperatureBrush(vrm));
                        }
                        else if (IsPchTemperatureSensor(sensor))
                        {
                            double pch = sensor.Value.Value;
                            AddSensor(motherboardSection, "PCH Temp", pch.ToString("0") + " °C", UpdateMaxValue("PCH Temp", pch).ToString("0") + " °C", GetTemperatureBrush(pch));
                        }

                        if (IsM2SocketTemperatureSensor(sensor))
                        {
                            double m2 = sensor.Value.Value;
                            AddSensor(motherboardSection, "M2 SSD Socket", m2.ToString("0") + " °C", UpdateMaxValue("M2 SSD Socket", m2).ToString("0") + " °C", GetTemperatureBrush(m2));
                        }

                        if (IsCpuSocketTemperatureSensor(sensor))
                        {
                            double cpuSensor = sensor.Value.Value;
                            AddSensor(motherboardSection, "CPU Socket", cpuSensor.ToString("0") + " °C", UpdateMaxValue("CPU Socket", cpuSensor).ToString("0") + " °C", GetTemperatureBrush(cpuSensor));
                        }

                        // Matches in this group also set hasMbTemperatureReadings, which decides
                        // whether the motherboard temperature fallback runs after the loop.
                        if (IsVrmTemperatureSensor(sensor))
                        {
                            hasMbTemperatureReadings = true;
                            double vrm = sensor.Value.Value;
                            AddSensor(motherboardSection, "VRM MOS", vrm.ToString("0") + " °C", UpdateMaxValue("VRM MOS", vrm).ToString("0") + " °C", GetTemperatureBrush(vrm));
                        }
                        else if (IsPchTemperatureSensor(sensor))
                        {
                            hasMbTemperatureReadings = true;
                            double pch = sensor.Value.Value;
                            AddSensor(motherboardSection, "PCH Temp", pch.ToString("0") + " °C", UpdateMaxValue("PCH Temp", pch).ToString("0") + " °C", GetTemperatureBrush(pch));
                        }

                        if (IsM2SocketTemperatureSensor(sensor))
                        {
                            hasMbTemperatureReadings = true;
                            double m2 = sensor.Value.Value;
                            AddSensor(motherboardSection, "M2 SSD Socket", m2.ToString("0") + " °C", UpdateMaxValue("M2 SSD Socket", m2).ToString("0") + " °C", GetTemperatureBrush(m2));
                        }

                        if (IsCpuSocketTemperatureSensor(sensor))
                        {
                            hasMbTemperatureReadings = true;
                            double cpuSensor = sensor.Value.Value;
                            AddSensor(motherboardSection, "CPU Socket", cpuSensor.ToString("0") + " °C", UpdateMaxValue("CPU Socket", cpuSensor).ToString("0") + " °C", GetTemperatureBrush(cpuSensor));
                        }

                        // Each board voltage sensor takes the first matching role in this chain,
                        // with its "N.NNN V" text. A later sensor that matches the same role
                        // overwrites the earlier one.
                        if (IsPlus12VoltageSensor(sensor))
                        {
                            plus12Voltage = value;
                        }
                        else if (IsPlus5VoltageSensor(sensor))
                        {
                            plus5Voltage = value;
                        }
                        else if (IsRamVoltageSensor(sensor))
                        {
                            ramVoltage = value;
                        }
                        else if (IsSaVoltageSensor(sensor))
                        {
                            saVoltage = value;
                        }
                    }
                }
            }

            // Runs only when no sub-hardware temperature matched on any hardware item.
            if (!hasMbTemperatureReadings)
                TryReadMotherboardTemperatureFallback();

            // Passed by ref so the fallback can fill any of the four board voltage texts; those
            // still empty afterwards are defaulted just below.
            TryReadMotherboardVoltageFallback(ref plus12Voltage, ref plus5Voltage, ref ramVoltage, ref saVoltage);

            // The "0 V" defaults guarantee that the double.Parse calls below get a number, e.g. "0
            // V" becomes "0" and then 0. The E-core and NB voltages get no default; their rows are
            // skipped when empty instead.
            if (string.IsNullOrWhiteSpace(cpuVoltage))
                cpuVoltage = "0 V";

            if (string.IsNullOrWhiteSpace(pCoreVoltage))
                pCoreVoltage = "0 V";

            if (string.IsNullOrWhiteSpace(gpuVoltage))
                gpuVoltage = "0 V";

            if (string.IsNullOrWhiteSpace(plus12Voltage))
                plus12Voltage = "0 V";

            if (string.IsNullOrWhiteSpace(plus5Voltage))
                plus5Voltage = "0 V";

            if (string.IsNullOrWhiteSpace(ramVoltage))
                ramVoltage = "0 V";

            if (string.IsNullOrWhiteSpace(saVoltage))
                saVoltage = "0 V";

            AddSensor(voltageSection, "CPU Voltage", cpuVoltage, UpdateMaxValue("CPU Voltage", double.Parse(cpuVoltage.Replace(" V", ""))).ToString("0.000") + " V", InfoBrush);

            if (!string.IsNullOrWhiteSpace(northBridgeVoltage))
            {
                AddSensor(voltageSection, "NB Voltage", northBridgeVoltage, UpdateMaxValue("NB Voltage", double.Parse(northBridgeVoltage.Replace(" V", ""))).ToString("0.000") + " V", InfoBrush);
            }

            AddSensor(voltageSection, "P-Core Voltage", pCoreVoltage, UpdateMaxValue("P-Core Voltage", double.Parse(pCoreVoltage.Replace(" V", ""))).ToString("0.000") + " V", InfoBrush);

            if (!string.IsNullOrWhiteSpace(eCoreVoltage))
            {
                AddSensor(voltageSection, "E-Core Voltage", eCoreVoltage, UpdateMaxValue("E-Core Voltage", double.Parse(eCoreVoltage.Replace(" V", ""))).ToString("0.000") + " V", InfoBrush);
            }

            // GPU voltage is parsed with TryParse, leaving gpuSum at 0 on failure. When gpuSum is
            // not positive, the max column shows "N/A" and UpdateMaxValue is not called for "GPU
            // Voltage".
            double gpuSum = 0;
            double.TryParse(gpuVoltage.Replace(" V", ""), out gpuSum);
            string gpuVoltRow = gpuVoltage;
            string gpuVoltMax = gpuSum > 0 ? UpdateMaxValue("GPU Voltage", gpuSum).ToString("0.000") + " V" : "N/A";
            AddSensor(voltageSection, "GPU Voltage", gpuVoltRow, gpuVoltMax, InfoBrush);

            // The +12V and +5V rows are coloured by their own brush helpers from the parsed value,
            // e.g. "12.096 V" gives 12.096.
            double plus12Val = double.Parse(plus12Voltage.Replace(" V", ""));
            AddSensor(voltageSection, "+12V", plus12Voltage, UpdateMaxValue("+12V", plus12Val).ToString("0.000") + " V", GetPlus12VoltageBrush(plus12Val));

            double plus5Val = double.Parse(plus5Voltage.Replace(" V", ""));
            AddSensor(voltageSection, "+5V", plus5Voltage, UpdateMaxValue("+5V", plus5Val).ToString("0.000") + " V", GetPlus5VoltageBrush(plus5Val));

            AddSensor(voltageSection, "RAM Voltage", ramVoltage, UpdateMaxValue("RAM Voltage", double.Parse(ramVoltage.Replace(" V", ""))).ToString("0.000") + " V", InfoBrush);

            AddSensor(voltageSection, "SA Voltage", saVoltage, UpdateMaxValue("SA Voltage", double.Parse(saVoltage.Replace(" V", ""))).ToString("0.000") + " V", InfoBrush);

            // Remaining LHM sensors surfaced as extra rows
            AddExtendedLibreSensorReadouts();

            // The info-panel GPU entries reuse the values from the GPU pass. The clock entries
            // pass null as the brush and are max-tracked through ParseValue.
            UpdateInfoValue("GPU Load", gpuLoad, GetCoreUsageBrush(gpuLoadValue));
            UpdateGpuInfoMax("GPU Load", gpuLoadValue);

            UpdateInfoValue("GPU Core Temp", gpuCoreTemp, GetTemperatureBrush(gpuCoreTempValue));
            UpdateGpuInfoMax("GPU Core Temp", gpuCoreTempValue);

            UpdateInfoValue("GPU Memory Temp", gpuMemTemp, GetTemperatureBrush(gpuMemTempValue));
            UpdateGpuInfoMax("GPU Memory Temp", gpuMemTempValue);

            UpdateInfoValue("GPU Power", gpuPower, GetGpuPowerBrush(gpuPowerValue));
            UpdateGpuInfoMax("GPU Power", gpuPowerValue);

            UpdateInfoValue("Core Clock", gpuCoreClock, null);
            UpdateGpuInfoMax("Core Clock", ParseValue(gpuCoreClock));

            UpdateInfoValue("Memory Clock", gpuMemClock, null);
            UpdateGpuInfoMax("Memory Clock", ParseValue(gpuMemClock));

            UpdateStorageInfoValues();

            // Network - cached performance counters
            try
            {
                // Each counter value is divided by 1024 twice before FormatNetworkSpeed, so
                // 5,242,880 becomes 5.0. A null counter skips its entry. Any exception from the
                // counters or the formatting is swallowed, leaving the previous network text.
                if (netDownloadCounter != null)
                {
                    double downloadMBps = netDownloadCounter.NextValue() / 1024f / 1024f;
                    networkDownload = FormatNetworkSpeed(downloadMBps);
                    UpdateInfoValue("Download", networkDownload, null);
                }

                if (netUploadCounter != null)
                {
                    double uploadMBps = netUploadCounter.NextValue() / 1024f / 1024f;
                    networkUpload = FormatNetworkSpeed(uploadMBps);
                    UpdateInfoValue("Upload", networkUpload, null);
                }
            }
            catch { }

            // currentCpuVoltageValue changes only for a positive voltage, so the "0 V" default
            // never replaces the last real reading.
            double cpuVoltageValue = ParseValue(cpuVoltage);

            if (cpuVoltageValue > 0)
            {
                currentCpuVoltageValue = cpuVoltageValue;
            }

            // The overlay clock uses this call's highest CPU clock, not the maxCpuClock field that
            // persists across calls.
            if (maxClock > 0)
            {
                overlayCpuClockValue = maxClock;
            }

            // The tray icons are refreshed last, after all temperature and overlay values of this
            // call have been set.
            UpdateTrayTemperatureIcons(false);

            // Local function called for each sensor of the processed GPU. It writes the window's
            // GPU fields directly and ignores sensors with no value. The load branch returns
            // early; the other types are matched by name phrases, and a later matching sensor
            // overwrites an earlier one.
            void ApplyGpuSensorFallback(ISensor gpuSensor)
            {
                if (!gpuSensor.Value.HasValue)
                    return;

                // The temperature, power, clock, voltage and fan branches match lower-case phrases
                // against the result of SensorName, while the load branch lower-cases Name itself.
                string sensorName = SensorName(gpuSensor);
                double reading = gpuSensor.Value.Value;

                if (gpuSensor.SensorType == SensorType.Load)
                {
                    string loadName = gpuSensor.Name.ToLowerInvariant();
                    // A core load has one of the exact names "d3d 3d", "gpu core", "gpu" or
                    // "graphics", or contains "render", and must not contain an engine word such
                    // as memory, copy, video or bus. "gpu core" always overwrites; the other names
                    // apply only while gpuLoadValue is still negative from the reset. For example,
                    // "D3D 3D" at 40 then "GPU Core" at 55 gives 55, and in the reverse order 55
                    // stays.
                    bool isCoreLoad = loadName == "d3d 3d" || loadName == "gpu core" || loadName == "gpu" ||
                                      loadName == "graphics" || loadName.Contains("render");
                    bool isOtherEngine = loadName.Contains("memory") || loadName.Contains("copy") ||
                                         loadName.Contains("video") || loadName.Contains("encode") ||
                                         loadName.Contains("decode") || loadName.Contains("compute") ||
                                         loadName.Contains("bus") || loadName.Contains("media");

                    if (isCoreLoad && !isOtherEngine && (loadName == "gpu core" || gpuLoadValue < 0))
                    {
                        gpuLoadValue = reading;
                        gpuLoad = gpuLoadValue.ToString("0") + " %";
                    }
                    return;
                }

                if (gpuSensor.SensorType == SensorType.Temperature)
                {
                    // Hot spot is tested before memory and core, so a hot-spot name is never
                    // stored as a core or memory temperature. Names containing "junction" are
                    // treated as memory temperature here.
                    if (sensorName.Contains("hot spot") || sensorName.Contains("hotspot"))
                    {
                        gpuHotSpotTempValue = reading;
                        gpuHotSpotTemp = gpuHotSpotTempValue.ToString("0") + " °C";
                    }
                    else if (sensorName.Contains("memory") || sensorName.Contains("vram") || sensorName.Contains("junction"))
                    {
                        gpuMemTempValue = reading;
                        gpuMemTemp = gpuMemTempValue.ToString("0") + " °C";
                    }
                    else if (sensorName.Contains("gpu core") || sensorName.Contains("gpu temperature") ||
                             sensorName.Contains("edge") || sensorName == "core")
                    {
                        gpuCoreTempValue = reading;
                        gpuCoreTemp = gpuCoreTempValue.ToString("0") + " °C";
                    }
                }
                else if (gpuSensor.SensorType == SensorType.Power)
                {
                    // Any of these power phrases sets GPU power, and a later matching sensor
                    // replaces an earlier one.
                    if (sensorName.Contains("gpu package") || sensorName.Contains("gpu power") ||
                        sensorName.Contains("board power") || sensorName.Contains("total graphics") ||
                        sensorName.Contains("graphics power") || sensorName.Contains("chip power") ||
                        sensorName.Contains("asic power") || sensorName.Contains("package power"))
                    {
                        gpuPowerValue = reading;
                        gpuPower = gpuPowerValue.ToString("0.0") + " W";
                    }
                }
                else if (gpuSensor.SensorType == SensorType.Clock)
                {
                    // Core clock requires "core", "gpu core" or "graphics" and rejects names with
                    // memory or vram. Memory clock is taken only from explicit memory-clock
                    // phrases.
                    if ((sensorName == "core" || sensorName.Contains("gpu core") || sensorName.Contains("graphics")) &&
                        !sensorName.Contains("memory") && !sensorName.Contains("vram"))
                    {
                        gpuCoreClock = reading.ToString("0") + " MHz";
                    }
                    else if (sensorName.Contains("gpu memory") || sensorName.Contains("memory clock") ||
                             sensorName.Contains("vram clock") || sensorName.Contains("mem clock"))
                    {
                        gpuMemClock = reading.ToString("0") + " MHz";
                    }
                }
                else if (gpuSensor.SensorType == SensorType.Voltage)
                {
                    if (sensorName.Contains("gpu core") || sensorName.Contains("vddc") ||
                        sensorName.Contains("core voltage") || sensorName.Contains("vcore") ||
                        sensorName.Contains("gpu voltage") || sensorName.Contains("graphics voltage"))
                    {
                        gpuVoltage = reading.ToString("0.000") + " V";
                    }
                }
                else if (gpuSensor.SensorType == SensorType.Fan)
                {
                    // Only the RPM text is set here; neither gpuFanRpmSensorDetected nor
                    // overlayGpuFanValue is changed.
                    if (sensorName == "fan" || sensorName.Contains("gpu fan") || sensorName.Contains("fan 1") ||
                        sensorName.Contains("fan #1") || sensorName.Contains("cooler"))
                    {
                        gpuFanRpm = reading.ToString("0") + " RPM";
                    }
                }
            }
        }
    }
}
