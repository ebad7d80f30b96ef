/*
 * Fills the window's system-information panel and drives its periodic refresh.
 * LoadSystemInformation queries WMI and LibreHardwareMonitor hardware from the shared computer
 * object, and writes header and label/value rows in a fixed order: processor, caches, motherboard,
 * BIOS, each graphics card, memory, each disk, then network. Along the way it sets shared fields
 * that other code reads: overlayCpuName, gpuTotalVram, storageUiBindings and otherSensorsSection.
 * Its network rows come from the newline-joined strings that InitNetworkMonitoring writes, so that
 * method has to run first for real adapter names to appear. StartMonitoring starts a timer that
 * calls UpdateCpu for per-core load, temperature and throttle updates, and InitSensorSections
 * creates the sensor sections only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using WinForms = System.Windows.Forms;

namespace CpuTool
{
    public partial class MainWindow
    {
        /// <summary>
        /// Each hardware area sits in its own try block, so one failing WMI query adds that area's
        /// fallback "N/A" rows and leaves the other areas intact. Storage and network have no such
        /// block, so an exception there leaves this method.
        /// </summary>
        private void LoadSystemInformation()
        {
            AddInfoHeader("Processor");
            try
            {
                // The loop runs once per Win32_Processor row, so a machine with several sockets
                // gets a full set of processor rows for each socket.
                using (var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, SocketDesignation, MaxClockSpeed FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = obj["Name"]?.ToString()?.Trim() ?? "Unknown CPU";
                        // When WMI leaves a count null, Environment.ProcessorCount is used
                        // instead. That value counts logical processors, so the core fallback can
                        // read as high as the thread count.
                        int cores = obj["NumberOfCores"] != null ? Convert.ToInt32(obj["NumberOfCores"]) : Environment.ProcessorCount;
                        int threads = obj["NumberOfLogicalProcessors"] != null ? Convert.ToInt32(obj["NumberOfLogicalProcessors"]) : Environment.ProcessorCount;
                        
                        // AMD Ryzen WMI sometimes reports allocated logical processors instead of hardware threads
                        if (threads <= cores && name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
                        {
                            // This correction runs only when the reported threads do not exceed
                            // the cores and the name contains the checked family string. For
                            // example, 8 cores reported with 8 threads becomes 16 threads.
                            threads = cores * 2;
                        }

                        AddInfo("Processor", name);

                        // Determine P-Core / E-Core breakdown from sensor names
                        int pCores = 0;
                        // Both counts stay zero unless the CPU hardware exposes sensors named
                        // "P-Core #n" or "E-Core #n".
                        int eCores = 0;
                        foreach (var hw in computer.Hardware)
                        {
                            if (hw.HardwareType == HardwareType.Cpu)
                            {
                                // With more than one Cpu hardware entry, the last one's name is
                                // what the overlay keeps.
                                overlayCpuName = hw.Name;
                                // The hardware is updated before its Sensors are read, so that the
                                // sensor list is populated.
                                hw.Update();
                                foreach (var sensor in hw.Sensors)
                                {
                                    string sName = sensor.Name;
                                    // The highest parsed index is taken as the count, which treats
                                    // the numbering as 1-based and gap-free. For example, sensors
                                    // "P-Core #1" to "P-Core #8" give pCores = 8.
                                    if (sName.StartsWith("P-Core #"))
                                    {
                                        if (int.TryParse(sName.Replace("P-Core #", ""), out int pIdx))
                                        {
                                            pCores = Math.Max(pCores, pIdx);
                                        }
                                    }
                                    else if (sName.StartsWith("E-Core #"))
                                    {
                                        if (int.TryParse(sName.Replace("E-Core #", ""), out int eIdx))
                                        {
                                            eCores = Math.Max(eCores, eIdx);
                                        }
                                    }
                                }
                            }
                        }

                        string physicalCoreStr = cores.ToString();
                        // The breakdown is added only when both kinds are found. For example, 24
                        // cores with 8 P and 16 E sensors reads "24 (8P-Core + 16E-Core)", while a
                        // CPU with only P-Core sensors shows just "24".
                        if (pCores > 0 && eCores > 0)
                        {
                            physicalCoreStr += $" ({pCores}P-Core + {eCores}E-Core)";
                        }

                        AddInfo("Physical Cores", physicalCoreStr);
                        AddInfo("Logical Threads", threads.ToString());

                        string socket = GetCpuSocket(name);
                        AddInfo("Socket", socket);

                        // WMI reports MaxClockSpeed in MHz, and the value is shown unchanged as
                        // the base clock.
                        if (obj["MaxClockSpeed"] != null)
                        {
                            int max = Convert.ToInt32(obj["MaxClockSpeed"]);
                            AddInfo("Base Clock Speed", $"{max} MHz");
                        }
                    }
                }
            }
            catch
            {
                // These fallback rows are also added after an exception that strikes partway
                // through, so rows from before the failure remain in the panel.
                AddInfo("Processor", "Unknown CPU");
                AddInfo("Physical Cores", "N/A");
                AddInfo("Logical Threads", Environment.ProcessorCount.ToString());
                AddInfo("Socket", "N/A");
            }

            try
            {
                // The cache sizes come from a second query rather than the first, so a failure in
                // either query only affects its own rows. WMI reports both sizes in KB.
                using (var searcher = new ManagementObjectSearcher("SELECT L2CacheSize, L3CacheSize FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string l2 = obj["L2CacheSize"]?.ToString();
                        string l3 = obj["L3CacheSize"]?.ToString();

                        AddInfo("L2 Cache", string.IsNullOrWhiteSpace(l2) ? "N/A" : l2 + " KB");
                        AddInfo("L3 Cache", string.IsNullOrWhiteSpace(l3) ? "N/A" : l3 + " KB");
                    }
                }
            }
            catch
            {
                AddInfo("L2 Cache", "N/A");
                AddInfo("L3 Cache", "N/A");
            }

            // L1 is always shown as N/A, because neither query asks for it.
            AddInfo("L1 Cache", "N/A");

            AddInfoHeader("Motherboard");
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product, Version FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string mfr = obj["Manufacturer"]?.ToString()?.Trim() ?? "";
                        string product = obj["Product"]?.ToString()?.Trim() ?? "";
                        string version = obj["Version"]?.ToString()?.Trim() ?? "";
                        
                        // Empty manufacturer, model or revision strings are simply skipped, so the
                        // motherboard section can end up with only its header.
                        if (!string.IsNullOrWhiteSpace(mfr))
                        {
                            AddInfo("Manufacturer", mfr);
                            if (infoValues.TryGetValue("Manufacturer", out var vals))
                            {
                                // This looks up the row just added by its label and recolors its
                                // value text. The brush comes from HdtBrush, given a resource key
                                // with HdtValueBrush passed as the second argument.
                                vals.Item1.Foreground = HdtBrush("HdtWakeButtonBrush", HdtValueBrush);
                            }
                        }
                        
                        if (!string.IsNullOrWhiteSpace(product))
                        {
                            AddInfo("Model", product);
                        }
                        
                        // The literal "To be filled by O.E.M." counts as no revision, so it is
                        // hidden just like an empty value.
                        if (!string.IsNullOrWhiteSpace(version) && version != "To be filled by O.E.M.")
                        {
                            AddInfo("Revision", version);
                        }
                    }
                }
            }
            catch
            {
                // If the WMI board query throws, this falls back to the LibreHardwareMonitor
                // motherboard name and shows only a Model row.
                foreach (var hw in computer.Hardware)
                {
                    if (hw.HardwareType == HardwareType.Motherboard)
                    {
                        AddInfo("Model", hw.Name);
                    }
                }
            }

            // Add BIOS details
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        AddInfo("BIOS Manufacturer", obj["Manufacturer"]?.ToString() ?? "N/A");
                        AddInfo("BIOS Version", obj["SMBIOSBIOSVersion"]?.ToString() ?? "N/A");
                        
                        string releaseDate = obj["ReleaseDate"]?.ToString();
                        // The release date arrives as a WMI datetime string that starts with the
                        // year, month and day digits. The first eight characters are split 4/2/2,
                        // so "YYYYMMDD…" becomes "YYYY-MM-DD". Shorter or empty values show "N/A".
                        if (!string.IsNullOrWhiteSpace(releaseDate) && releaseDate.Length >= 8)
                        {
                            string year = releaseDate.Substring(0, 4);
                            string month = releaseDate.Substring(4, 2);
                            string day = releaseDate.Substring(6, 2);
                            string formattedDate = $"{year}-{month}-{day}";
                            AddInfo("BIOS Date", formattedDate);
                        }
                        else
                        {
                            AddInfo("BIOS Date", "N/A");
                        }
                    }
                }
            }
            catch
            {
                AddInfo("BIOS Manufacturer", "N/A");
                AddInfo("BIOS Version", "N/A");
                AddInfo("BIOS Date", "N/A");
            }

            // Populate graphics card info
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                {
                    var gpuObjs = searcher.Get().Cast<ManagementObject>().ToList();
                    // When no controller rows come back, a single placeholder card is written, and
                    // the loop below has nothing to do.
                    if (gpuObjs.Count == 0)
                    {
                        AddInfoHeader("Graphic Card");
                        AddInfo("GPU Name", "N/A");
                    }
                    
                    // This sorts dedicated adapters before integrated ones and keeps the WMI order
                    // within each group. For example, WMI order [integrated, dedicated] is shown
                    // as card 1 dedicated and card 2 integrated.
                    var rankedGpuObjs = gpuObjs
                        .Select((obj, originalIndex) => new { Obj = obj, OriginalIndex = originalIndex, Name = obj["Name"]?.ToString() ?? "Unknown GPU" })
                        .OrderBy(item => IsIntegratedGpuName(item.Name) ? 1 : 0) // Dedicated (0) before Integrated (1)
                        .ThenBy(item => item.OriginalIndex)
                        .ToList();

                    for (int gpuIdx = 0; gpuIdx < rankedGpuObjs.Count; gpuIdx++)
                    {
                        var gpuObj = rankedGpuObjs[gpuIdx].Obj;
                        var gpuName = rankedGpuObjs[gpuIdx].Name;
                        bool isIntegrated = IsIntegratedGpuName(gpuName);

                        // With two or more adapters, every header is numbered and labeled, such as
                        // "Graphic Card 2 (Integrated)". A single adapter gets either "Graphic
                        // Card" or "Graphic Card (Integrated)".
                        string gpuTitle = rankedGpuObjs.Count > 1 ? $"Graphic Card {gpuIdx + 1} ({(isIntegrated ? "Integrated" : "Dedicated")})" : (isIntegrated ? "Graphic Card (Integrated)" : "Graphic Card");

                        AddInfoHeader(gpuTitle);
                        AddInfo("GPU Name", gpuName);

                        // Look up in the GPU database
                        var dbEntry = FindGpuInDatabase(gpuName);
                        // The database entry is handed on as found, including the case where
                        // FindGpuInDatabase finds no match.
                        AddGpuDbInfo(dbEntry);
                        
                        // Get GPU Memory Allocation
                        string vramDb = "Unknown";
                        string pnpId = gpuObj["PNPDeviceID"]?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(pnpId))
                        {
                            // The memory size is looked up by the adapter's PNP device ID. Without
                            // an ID, the value stays "Unknown".
                            vramDb = GetGpuMemoryFromRegistry(pnpId);
                        }

                        if (isIntegrated)
                        {
                            // For integrated GPUs, memory capacity is not statically allocated. Avoid "Shared VRAM" terms.
                            AddInfo("Memory capacity", vramDb == "Unknown" ? "Shared system memory" : vramDb);
                        }
                        else
                        {
                            // For dedicated GPUs, show pre-allocated total VRAM and current used VRAM separately
                            string used = GetUsedGpuMemory();
                            // Every dedicated adapter writes this field, so with several dedicated
                            // cards the overlay shows the last one in ranked order.
                            gpuTotalVram = vramDb; // for overlay
                            if (!string.IsNullOrWhiteSpace(used))
                            {
                                // For example, a total of "8 GB" and a used reading of "2.1 GB"
                                // display as "8 GB (2.1 GB used)". An empty used value leaves just
                                // the total.
                                AddInfo("Memory capacity", vramDb + " (" + used + " used)");
                            }
                            else
                            {
                                AddInfo("Memory capacity", vramDb);
                            }
                        }

                        // Get Driver Details
                        string driver = gpuObj["DriverVersion"]?.ToString() ?? "Unknown";
                        string driverDate = gpuObj["DriverDate"]?.ToString();
                        
                        string formattedDriverDate = "Unknown";
                        if (!string.IsNullOrWhiteSpace(driverDate) && driverDate.Length >= 8)
                        {
                            // The driver date uses the same first-eight-characters split as the
                            // BIOS date. Missing or short values leave "Unknown" inside the
                            // parentheses.
                            formattedDriverDate = $"{driverDate.Substring(0, 4)}-{driverDate.Substring(4, 2)}-{driverDate.Substring(6, 2)}";
                        }
                        
                        AddInfo("Driver", $"{driver} ({formattedDriverDate})");

                        // Get Display Resolution
                        string displayDetail = "Unknown";
                        try
                        {
                            // Convert.ToInt32 turns a null property into 0, so an adapter with no
                            // active display can show "0x0@0Hz". An unconvertible value throws, is
                            // swallowed below, and leaves "Unknown".
                            int horizRes = Convert.ToInt32(gpuObj["CurrentHorizontalResolution"]);
                            int vertRes = Convert.ToInt32(gpuObj["CurrentVerticalResolution"]);
                            int refreshRate = Convert.ToInt32(gpuObj["CurrentRefreshRate"]);
                            displayDetail = $"{horizRes}x{vertRes}@{refreshRate}Hz";
                        }
                        catch { }

                        AddInfo("Display", displayDetail);
                    }
                }
            }
            catch
            {
                // This catch covers every adapter, so a failure on a later card still appends this
                // generic block after the cards already written.
                AddInfoHeader("Graphic Card");
                AddInfo("GPU Name", "N/A");
                AddInfo("Driver", "N/A");
                AddInfo("Display", "N/A");
            }

            AddInfoHeader("Memory");
            try
            {
                double totalBytes = 0;
                int dimmCount = 0;
                int maxSpeed = 0;
                int maxSpeedRaw = 0;
                var manufacturers = new HashSet<string>();
                var dimmSizesGb = new List<double>();

                using (var searcher = new ManagementObjectSearcher("SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // Every returned module is counted, even one without a Capacity. That
                        // count is only shown when no sizes were collected.
                        dimmCount++;
                        if (obj["Capacity"] != null)
                        {
                            double capBytes = Convert.ToDouble(obj["Capacity"]);
                            totalBytes += capBytes;
                            // Bytes are converted to GiB by dividing by 1024 three times. For
                            // example, 17179869184 bytes becomes 16.0.
                            dimmSizesGb.Add(capBytes / 1024.0 / 1024.0 / 1024.0);
                        }
                        // The configured speed is preferred over the rated Speed. Both keep their
                        // maximum across all modules, so mixed modules report the fastest one.
                        if (obj["ConfiguredClockSpeed"] != null)
                        {
                            int spd = Convert.ToInt32(obj["ConfiguredClockSpeed"]);
                            if (spd > maxSpeed) maxSpeed = spd;
                        }
                        if (obj["Speed"] != null)
                        {
                            int spdRaw = Convert.ToInt32(obj["Speed"]);
                            if (spdRaw > maxSpeedRaw) maxSpeedRaw = spdRaw;
                        }
                        string mfr = obj["Manufacturer"]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(mfr)) manufacturers.Add(mfr);
                    }
                }

                if (manufacturers.Count > 0)
                {
                    // The HashSet drops repeated vendor names. For example, two modules from the
                    // same vendor plus one from another display as "A / B".
                    AddInfo("Manufacturer", string.Join(" / ", manufacturers));
                }

                int effectiveSpeed = maxSpeed > 0 ? maxSpeed : maxSpeedRaw;
                // The type is guessed from speed alone. For example, 5600 gives DDR5, 3200 gives
                // DDR4, 1600 gives DDR3, and 0 gives Unknown.
                string memType = effectiveSpeed >= 4800 ? "DDR5" : (effectiveSpeed >= 2133 ? "DDR4" : (effectiveSpeed >= 800 ? "DDR3" : "Unknown"));

                // Total / Used RAM
                double totalSystemRam = 0;
                double freeSystemRam = 0;
                using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        totalSystemRam = Convert.ToDouble(obj["TotalVisibleMemorySize"]);
                        freeSystemRam = Convert.ToDouble(obj["FreePhysicalMemory"]);
                    }
                }
                // Win32_OperatingSystem reports memory in KB, so dividing by 1024 twice gives GiB.
                // For example, 16000000 KB total with 6000000 KB free gives about 9.5 GB used.
                double usedSystemRam = (totalSystemRam - freeSystemRam) / 1024.0 / 1024.0;
                // Total capacity is the sum of the installed modules, not the OS-visible total, so
                // the two halves of the row come from different sources.
                double totalCapacityGb = totalBytes / 1024.0 / 1024.0 / 1024.0;

                AddInfo("Memory Type", memType);
                AddInfo("Total / Used RAM", $"{totalCapacityGb:0.0} GB / {usedSystemRam:0.0} GB");

                if (dimmSizesGb.Count > 0)
                {
                    // Sizes are rounded before grouping, and groups appear in first-seen order.
                    // For example, [16, 16, 8] reads "2 DIMM x 16 GB + 1 DIMM x 8 GB".
                    var dimmGroups = dimmSizesGb.GroupBy(x => Math.Round(x)).Select(g => $"{g.Count()} DIMM x {g.Key:0} GB");
                    AddInfo("Modules", string.Join(" + ", dimmGroups));
                }
                else
                {
                    AddInfo("Modules", $"{dimmCount} DIMM");
                }

                if (effectiveSpeed > 0)
                {
                    AddInfo("Speed", $"{effectiveSpeed} MHz");
                }
                else
                {
                    AddInfo("Speed", "N/A");
                }
            }
            catch
            {
                AddInfo("Memory Type", "Unknown");
                AddInfo("Total / Used RAM", "N/A");
                AddInfo("Modules", "N/A");
                AddInfo("Speed", "N/A");
            }

            AddInfoHeader("Storage");
            int diskCount = 1;
            // The read and write counters from a previous load are disposed before the bindings
            // list is cleared and rebuilt for the current disks.
            foreach (var oldBind in storageUiBindings)
            {
                oldBind.ReadCounter?.Dispose();
                oldBind.WriteCounter?.Dispose();
            }
            storageUiBindings.Clear();

            using (var searcher = new ManagementObjectSearcher("SELECT Model, DeviceID, PNPDeviceID, InterfaceType, Index FROM Win32_DiskDrive"))
            {
                foreach (ManagementObject disk in searcher.Get())
                {
                    // These are reset for every disk so that one disk's temperature cannot carry
                    // over to the next. A value of -1 means no temperature was found and hides the
                    // Drive Temp row.
                    ssdTemp = "N/A";
                    ssdTempValue = -1;

                    string diskModel = disk["Model"]?.ToString() ?? "Unknown Disk";
                    string diskDeviceId = disk["DeviceID"]?.ToString() ?? "";
                    AddInfo($"Disk {diskCount}", diskModel);

                    string rwRead = "";
                    string rwWrite = "";
                    string powerOnHours = "";
                    string powerCycles = "";

                    // Match LibreHardwareMonitor storage hardware and extract additional sensors
                    LibreHardwareMonitor.Hardware.IHardware matchingStorageHw = null;
                    foreach (var hw in computer.Hardware)
                    {
                        if (hw.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Storage)
                        {
                            hw.Update();
                            // Models are matched by substring in either direction. If several
                            // storage entries match, later ones overwrite the chosen hardware and
                            // the collected sensor values.
                            if (hw.Name.Contains(diskModel) || diskModel.Contains(hw.Name))
                            {
                                matchingStorageHw = hw;
                                foreach (var sensor in hw.Sensors)
                                {
                                    if (sensor.Value != null)
                                    {
                                        string sName = sensor.Name.ToLower();
                                        
                                        // Look for Temperature strictly, and avoid limits/critical/warning thresholds
                                        if (sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature)
                                        {
                                            // Only these exact lowercase names are accepted as the
                                            // drive temperature. Among matches, the last one read
                                            // wins.
                                            bool isTargetCandidate = sName == "composite temperature" || 
                                                                     sName == "composite" || 
                                                                     sName == "temperature" || 
                                                                     sName == "drive temperature";
                                                                     
                                            bool isExcluded = sName.Contains("critical") || 
                                                              sName.Contains("warning") || 
                                                              sName.Contains("limit") || 
                                                              sName.Contains("threshold") || 
                                                              sName.Contains("maximum") || 
                                                              sName.Contains("max");

                                            if (isTargetCandidate && !isExcluded)
                                            {
                                                ssdTempValue = sensor.Value.Value;
                                                ssdTemp = $"{ssdTempValue:0} °C";
                                            }
                                        }
                                        else if (sName.Contains("power on count") || sName.Contains("power cycle count"))
                                        {
                                            powerCycles = $"{sensor.Value.Value:0}";
                                        }
                                        else if (sName.Contains("power on hours") || sName.Contains("power-on hours"))
                                        {
                                            powerOnHours = $"{sensor.Value.Value:0} h";
                                        }
                                        else if (sName.Contains("data read") || sName.Contains("host reads"))
                                        {
                                            rwRead = $"{sensor.Value.Value:0} GB";
                                        }
                                        else if (sName.Contains("data written") || sName.Contains("host writes"))
                                        {
                                            rwWrite = $"{sensor.Value.Value:0} GB";
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Disks without a DeviceID get only their model row. They get no usage, speed,
                    // interface or SMART rows and no UI binding.
                    if (!string.IsNullOrWhiteSpace(diskDeviceId))
                    {
                        // Get partition and logical drive info
                        var partitionSearcher = new ManagementObjectSearcher(
                            $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{diskDeviceId}'}} " +
                            $"WHERE AssocClass = Win32_DiskDriveToDiskPartition");

                        bool hasLogicalDrives = false;
                        foreach (ManagementObject partition in partitionSearcher.Get())
                        {
                            var logicalSearcher = new ManagementObjectSearcher(
                                $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} " +
                                $"WHERE AssocClass = Win32_LogicalDiskToPartition");

                            foreach (ManagementObject logical in logicalSearcher.Get())
                            {
                                string drive = logical["DeviceID"].ToString();
                                DriveInfo di = new DriveInfo(drive);
                                // Drives that are not ready, such as an empty removable slot, are
                                // skipped.
                                if (di.IsReady)
                                {
                                    double totalSize = di.TotalSize / 1024.0 / 1024.0 / 1024.0;
                                    double freeSpace = di.TotalFreeSpace / 1024.0 / 1024.0 / 1024.0;
                                    double used = totalSize - freeSpace;
                                    // The sizes are in GiB. For example, a 500.0 total with 200.0
                                    // free reads "300.0/500.0 GB (60.0% used)" under the label
                                    // "C:", taken from "C:\" with the backslash trimmed.
                                    double usedPct = (used / totalSize) * 100;

                                    AddInfo(di.Name.TrimEnd('\\'), $"{used:0.0}/{totalSize:0.0} GB ({usedPct:0.0}% used)");
                                    hasLogicalDrives = true;
                                }
                            }
                        }

                        // Add SSD metrics to the very same storage card
                        string tempKey = $"Storage.{diskCount}.Temperature";
                        string readKey = $"Storage.{diskCount}.ReadSpeed";
                        string writeKey = $"Storage.{diskCount}.WriteSpeed";

                        if (ssdTempValue >= 0)
                        {
                            AddInfo("Drive Temp", ssdTemp, tempKey);
                            // The row is added with its text, then updated again through its key
                            // to apply the temperature-based brush.
                            UpdateInfoValue(tempKey, ssdTemp, GetTemperatureBrush(ssdTempValue));
                        }
                        // Read and write rows start at zero and are meant to be refreshed later
                        // through their keys.
                        AddInfo("Read Speed", "0.0 MB/s", readKey);
                        AddInfo("Write Speed", "0.0 MB/s", writeKey);

                        var storageBinding = new StorageUiBinding
                        {
                            DiskNumber = diskCount,
                            Hardware = matchingStorageHw,
                            TemperatureKey = ssdTempValue >= 0 ? tempKey : "",
                            ReadSpeedKey = readKey,
                            WriteSpeedKey = writeKey
                        };
                        // Index is parsed with the invariant culture and used as the disk's
                        // counter index. Without it, the binding is still stored, but
                        // ConfigureStoragePerformanceCounters is not called for it.
                        if (disk["Index"] != null &&
                            int.TryParse(
                                disk["Index"].ToString(),
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out int pdhIndex))
                        {
                            ConfigureStoragePerformanceCounters(storageBinding, pdhIndex);
                        }

                        storageUiBindings.Add(storageBinding);

                        // Parse & display interface type
                        string pnpId = disk["PNPDeviceID"]?.ToString()?.ToUpper() ?? "";
                        string intType = disk["InterfaceType"]?.ToString()?.ToUpper() ?? "";
                        string interfaceStr = "Unknown";
                        // The checks run in priority order: NVMe, then USB, then SATA. An IDE
                        // interface type is shown as SATA, and anything else stays "Unknown".
                        if (pnpId.Contains("NVME") || intType.Contains("NVME")) interfaceStr = "NVMe";
                        else if (pnpId.Contains("USB") || intType.Contains("USB")) interfaceStr = "USB";
                        else if (pnpId.Contains("SATA") || intType.Contains("SATA") || intType.Contains("IDE")) interfaceStr = "SATA";
                        AddInfo("Interface", interfaceStr);

                        // Add extended SSD metrics
                        if (!string.IsNullOrWhiteSpace(powerOnHours))
                        {
                            AddInfo("Power-On Time", powerOnHours);
                        }
                        if (!string.IsNullOrWhiteSpace(powerCycles))
                        {
                            AddInfo("Power Cycles", powerCycles);
                        }
                        if (!string.IsNullOrWhiteSpace(rwRead))
                        {
                            AddInfo("Data Read", rwRead);
                        }
                        if (!string.IsNullOrWhiteSpace(rwWrite))
                        {
                            AddInfo("Data Written", rwWrite);
                        }

                        // A spacer is added only after disks that listed at least one ready
                        // volume.
                        if (hasLogicalDrives)
                        {
                            AddSeparator();
                        }
                    }

                    // The counter advances for every disk, including ones skipped above, so the
                    // "Disk n" labels and keys follow the WMI order.
                    diskCount++;
                }
            }

            AddInfoHeader("Network");
            // An "N/A" value produces a single "Adapter" row. Adapter names and MAC addresses are
            // paired by index, which works because InitNetworkMonitoring appends to both lists
            // together.
            string[] nics = networkAdapterName.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            string[] macs = networkMac.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < nics.Length; i++)
            {
                string adapterLabel = nics.Length == 1 ? "Adapter" : $"Adapter {i + 1}";
                AddInfo(adapterLabel, nics[i]);
                if (i < macs.Length)
                {
                    // The label is numbered only when there are two or more MAC addresses. For
                    // example, two entries give "MAC Address 1" and "MAC Address 2".
                    string macLabel = macs.Length == 1 ? "MAC Address" : $"MAC Address {i + 1}";
                    AddInfo(macLabel, macs[i]);
                }
            }
            // These rows start at zero, and their values are expected to be replaced by later
            // updates.
            AddInfo("Download", "0 B/s");
            AddInfo("Upload", "0 B/s");

            // The catch-all sensor section is created at the end of the load, so its field points
            // to a section made after all the info rows above.
            otherSensorsSection = CreateSection("Other / Unknown Sensors");
            
        }
        private void AddSeparator()
        {
            // The spacer is an invisible 8-unit-high Border that only adds vertical space between
            // rows.
            SystemInfoPanel.Children.Add(new Border { Height = 8, Opacity = 0 });
        }
        private void SetupGrayHover(Button btn)
        {
            btn.MouseEnter += (s, e) => { btn.Background = LightGrayBrush; btn.InvalidateVisual(); };
            // On mouse leave, the dark background comes back only if the button is not in
            // pulseTimers, so a pulsing button's background is not overwritten.
            btn.MouseLeave += (s, e) => { if (!pulseTimers.ContainsKey(btn)) { btn.Background = DarkGrayBrush; btn.InvalidateVisual(); } };
        }
        private void StartMonitoring()
        {
            // A DispatcherTimer fires on the UI thread, so UpdateCpu can touch controls directly.
            // With a 500 ms interval it runs twice per second.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += UpdateCpu;
            timer.Start();
        }

        private void InitNetworkMonitoring()
        {
            try
            {
                // Performance counter instance names are matched against adapter descriptions,
                // because NetworkInterface and the "Network Interface" category name adapters
                // differently.
                var category = new PerformanceCounterCategory("Network Interface");
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();

                var foundNames = new List<string>();
                var foundMacs = new List<string>();
                var seenMacs = new HashSet<string>();

                foreach (var nic in interfaces)
                {
                    string desc = nic.Description.ToLower();
                    // Adapters whose description has any of these keywords are skipped, as are
                    // adapters with unknown status or loopback type.
                    if (desc.Contains("virtual") || desc.Contains("hyper-v") || desc.Contains("vmware") ||
                        desc.Contains("loopback") || desc.Contains("pseudo") || desc.Contains("miniport") ||
                        desc.Contains("vpn") || desc.Contains("docker") || desc.Contains("tunnel") ||
                        nic.OperationalStatus == OperationalStatus.Unknown ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    string mac = nic.GetPhysicalAddress().ToString();
                    if (string.IsNullOrWhiteSpace(mac)) continue;
                    
                    // Format MAC address nicely
                    if (mac.Length == 12)
                    {
                        // A 12-character hex address is split into pairs joined by colons. For
                        // example, "AABBCCDDEEFF" becomes "AA:BB:CC:DD:EE:FF". Other lengths are
                        // kept as they are.
                        mac = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
                    }
                    // The duplicate check uses the formatted MAC, so two interfaces sharing one
                    // physical address are listed once.
                    if (seenMacs.Contains(mac)) continue;
                    seenMacs.Add(mac);
                    foundNames.Add(nic.Description);
                    foundMacs.Add(mac);

                    // Only the first adapter with a matching counter instance gets counters.
                    // Adapters after that are listed but not measured.
                    if (netDownloadCounter == null)
                    {
                        // Brackets, '#', '_', '-' and spaces are removed and the text is
                        // lowercased on both sides. For example, "Ethernet Controller #2" and
                        // "Ethernet Controller _2" both become "ethernetcontroller2".
                        string cleanNic = nic.Description.Replace("(", "").Replace(")", "").Replace("[", "").Replace("]", "").Replace("#", "").Replace("_", "").Replace("-", "").Replace(" ", "").ToLower();
                        string foundName = category.GetInstanceNames().FirstOrDefault(x =>
                        {
                            string cleanX = x.Replace("(", "").Replace(")", "").Replace("[", "").Replace("]", "").Replace("#", "").Replace("_", "").Replace("-", "").Replace(" ", "").ToLower();
                            return cleanX.Contains(cleanNic) || cleanNic.Contains(cleanX);
                        });

                        if (!string.IsNullOrWhiteSpace(foundName))
                        {
                            netDownloadCounter = new PerformanceCounter("Network Interface", "Bytes Received/sec", foundName);
                            netUploadCounter = new PerformanceCounter("Network Interface", "Bytes Sent/sec", foundName);
                            // First read resets values to 0
                            netDownloadCounter.NextValue();
                            netUploadCounter.NextValue();
                        }
                    }
                }

                // Names and MACs are stored newline-joined for LoadSystemInformation to split
                // again. "N/A" is used when nothing passed the filters.
                networkAdapterName = foundNames.Count > 0 ? string.Join("\n", foundNames) : "N/A";
                networkMac = foundMacs.Count > 0 ? string.Join("\n", foundMacs) : "N/A";
            }
            catch
            {
                // On any exception both strings become "N/A". Counters already created before the
                // failure stay assigned.
                networkAdapterName = "N/A";
                networkMac = "N/A";
            }
        }

        private void UpdateCpu(object sender, EventArgs e)
        {
            // The tick does nothing until all the per-core arrays and counters exist, so the timer
            // can start before the core rows are built.
            if (coreTemps == null || coreBars == null || coreLabels == null || coreTempRuns == null || coreLoadRuns == null || cpuCounters == null)
                return;

            UpdateTemperatures();

            for (int i = 0; i < cpuCounters.Length; i++)
            {
                // Each counter gives the load since its previous read, so reading it on every tick
                // keeps the interval at about 500 ms.
                float usage = cpuCounters[i].NextValue();

                // Update CPU bar value
                coreBars[i].Value = usage;

                var usageBrush = GetCoreUsageBrush(usage);
                coreBars[i].Foreground = usageBrush;

                // Update Run texts instead of TextBlock text
                coreLoadRuns[i].Text = $"[{Math.Clamp(usage, 0, 100):0}%]";
                coreLoadRuns[i].Foreground = usageBrush;

                // Two logical processors share one core temperature, and the index is capped at
                // the last entry. For example, i = 5 reads coreTemps[2], and with 4 temperatures i
                // = 11 reads coreTemps[3].
                float temp = coreTemps[Math.Min(i / 2, coreTemps.Length - 1)];
                coreTempRuns[i].Text = temp > 0 ? $"[{temp:0}°C]" : "";
                // A reading of zero or below counts as no reading: the text is empty and the brush
                // is a neutral gray.
                coreTempRuns[i].Foreground = temp > 0 ? GetTemperatureBrush(temp) : new SolidColorBrush(Color.FromRgb(120, 120, 120));
            }

            UpdateFanCurveControl();

            throttleTickCounter++;
            // The throttle check runs every third tick, so with the 500 ms timer it runs about
            // every 1.5 seconds.
            if (throttleTickCounter >= 3)
            {
                throttleTickCounter = 0;
                SetThrottling(CheckThrottle());
            }
        }

        void LoadCpuInfo()
        {
            using (var searcher = new ManagementObjectSearcher("select * from Win32_Processor"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    string name = mo["Name"]?.ToString() ?? "Unknown CPU";
                    int threads = Convert.ToInt32(mo["NumberOfLogicalProcessors"]);
                    int cores = Convert.ToInt32(mo["NumberOfCores"]);
                }
            }


        }
        private void InitSensorSections()
        {
            // The flag makes repeated calls do nothing, so the five sensor sections are created
            // once and the fields keep pointing at them.
            if (sensorsInitialized) return;

            // Create sections once
            cpuSection = CreateSection("CPU");
            gpuSection = CreateSection("GPU");
            coolingSection = CreateSection("Cooling");
            motherboardSection = CreateSection("Motherboard");
            voltageSection = CreateSection("Voltages");
            sensorsInitialized = true;
        }
    }
}
