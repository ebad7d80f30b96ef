using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using LibreHardwareMonitor.Hardware;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shipped beside the executable. The constructor makes the program folder the working
        /// directory, so the relative name resolves there.
        /// </summary>
        private const string GpuDatabaseFileName = "gpu_database.json";

        /// <summary>
        /// Reads the GPU database: a JSON object whose values have the shape of GpuDbEntry. A
        /// missing or unreadable file leaves the database empty, and the system information panel
        /// then shows no database rows.
        /// </summary>
        private void LoadGpuDatabase()
        {
            try
            {
                gpuDatabase = JsonSerializer.Deserialize<Dictionary<string, GpuDbEntry>>(File.ReadAllText(GpuDatabaseFileName))
                    ?? new Dictionary<string, GpuDbEntry>();
            }
            catch
            {
                gpuDatabase = new Dictionary<string, GpuDbEntry>();
            }
        }

        /// <summary>
        /// Adds the database rows of the current graphic card. Nothing is added for a card the
        /// database does not hold, or for a field the entry leaves out.
        /// </summary>
        private void AddGpuDbInfo(GpuDbEntry dbEntry)
        {
            if (dbEntry == null)
                return;

            if (!string.IsNullOrWhiteSpace(dbEntry.architecture))
                AddInfo("Architecture", dbEntry.architecture);

            if (!string.IsNullOrWhiteSpace(dbEntry.memory?.type))
                AddInfo("Memory Type", dbEntry.memory.type);

            if (dbEntry.memory?.bus_width > 0)
                AddInfo("Memory Bus", $"{dbEntry.memory.bus_width}-bit");

            // The keys are the display names, e.g. "CUDA Cores" or "Compute Units".
            foreach (KeyValuePair<string, int> unit in dbEntry.compute_units ?? new Dictionary<string, int>())
                AddInfo(unit.Key, unit.Value.ToString());
        }

        /// <summary>
        /// Dedicated video memory in use on the monitored graphic card, e.g. "3.2 GB", or an empty
        /// string when the card reports no such sensor. Shared (system) memory is not counted.
        /// </summary>
        private string GetUsedGpuMemory()
        {
            ISensor? used = GetPreferredMonitoringGpu()?.Sensors
                .Where(sensor => sensor.SensorType == SensorType.SmallData && sensor.Value.HasValue)
                .Where(sensor => SensorName(sensor).Contains("memory used") && !SensorName(sensor).Contains("shared"))
                .OrderByDescending(sensor => SensorName(sensor) == "gpu memory used")
                .FirstOrDefault();

            // SmallData sensors are in MB.
            return used == null
                ? ""
                : (used.Value!.Value / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }
    }
}
