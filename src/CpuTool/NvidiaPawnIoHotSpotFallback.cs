/*
 * Reads an NVIDIA GPU hot-spot temperature through LibreHardwareMonitor's PawnIo Nvidia reader. It
 * first maps the LibreHardwareMonitor GPU name to a PCI bus/device/function by enumerating present
 * PCI devices through SetupAPI. A matched address is cached per name. It then reads six thermal
 * channels at that address and reports the highest plausible value. All work runs under one lock
 * that guards the shared reader and cache, and any exception turns into a false result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace CpuTool
{
    internal static class NvidiaPawnIoHotSpotFallback
    {
        /// <summary>
        /// These are SetupAPI flag and property values. Combining PRESENT with ALLCLASSES lists
        /// every currently present device of any setup class.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;

        private const uint SPDRP_DEVICEDESC = 0x00000000;
        private const uint SPDRP_BUSNUMBER = 0x00000015;
        private const uint SPDRP_ADDRESS = 0x0000001C;

        private const uint ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// TryRead takes this lock around every use of _nvidia and AddressCache. TryGetPciAddress
        /// runs only inside it.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Names are compared case-insensitively. Entries are never removed, so an address stays
        /// cached for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, PciAddress> AddressCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The reader is created once on the first call and kept even when it fails to load. Later
        /// calls then return false at the IsLoaded check without creating a new one.
        /// </summary>
        private static LibreHardwareMonitor.PawnIo.Nvidia? _nvidia;

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(
            IntPtr ClassGuid,
            string? Enumerator,
            IntPtr hwndParent,
            uint Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet,
            uint MemberIndex,
            ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            StringBuilder DeviceInstanceId,
            int DeviceInstanceIdSize,
            out int RequiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            byte[] PropertyBuffer,
            uint PropertyBufferSize,
            out uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        public static bool TryRead(string lhmGpuName, out double hotSpot)
        {
            // The value stays 0 on every false return.
            hotSpot = 0;

            try
            {
                lock (Sync)
                {
                    _nvidia ??= new LibreHardwareMonitor.PawnIo.Nvidia();
                    if (!_nvidia.IsLoaded)
                        return false;

                    if (!TryGetPciAddress(lhmGpuName, out PciAddress address))
                        return false;

                    float?[] channels = new float?[6];
                    if (!_nvidia.TryReadThermalChannels(address.Bus, address.Device, address.Function, channels))
                        return false;

                    // MinValue works as a "nothing accepted" marker. For example, channels {null,
                    // 65.5, 0, 72, 255, null} keep only 65.5 and 72, so the result is 72.
                    double max = double.MinValue;
                    foreach (var value in channels)
                    {
                        if (value is not { } temperature)
                            continue;

                        // Readings of 0 or below, and of 255 or above, are discarded as not being
                        // temperatures.
                        if (temperature <= 0 || temperature >= 255)
                            continue;

                        if (temperature > max)
                            max = temperature;
                    }

                    if (max == double.MinValue)
                        return false;

                    hotSpot = max;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only function-0 devices are considered. The first pass takes the first one whose
        /// description matches the name. If nothing matches, an address is used only when exactly
        /// one function-0 device exists. A failed lookup is not cached, so every miss enumerates
        /// devices again.
        /// </summary>
        private static bool TryGetPciAddress(string lhmGpuName, out PciAddress address)
        {
            if (AddressCache.TryGetValue(lhmGpuName, out address))
                return true;

            var devices = EnumerateNvidiaPciDevices();

            foreach (var device in devices)
            {
                if (device.Function != 0)
                    continue;

                if (!NamesMatch(lhmGpuName, device.Description))
                    continue;

                address = device.Address;
                AddressCache[lhmGpuName] = address;
                return true;
            }

            DeviceCandidate? primaryCandidate = null;

            foreach (var device in devices)
            {
                if (device.Function != 0)
                    continue;

                // A second function-0 device makes the choice ambiguous, so no address is guessed.
                if (primaryCandidate is not null)
                {
                    primaryCandidate = null;
                    break;
                }

                primaryCandidate = device;
            }

            if (primaryCandidate is not null)
            {
                address = primaryCandidate.Address;
                AddressCache[lhmGpuName] = address;
                return true;
            }

            address = default;
            return false;
        }

        /// <summary>
        /// Names match when either normalized string contains the other. For example, "RTX 3080"
        /// and "NVIDIA GeForce RTX 3080 Laptop GPU" match. "RTX 3080" also matches a "3080 Ti"
        /// description, and in that case the first device in enumeration order wins.
        /// </summary>
        private static bool NamesMatch(string lhmName, string setupName)
        {
            if (string.IsNullOrWhiteSpace(lhmName) || string.IsNullOrWhiteSpace(setupName))
                return false;

            string left = NormalizeName(lhmName);
            string right = NormalizeName(setupName);

            return left.Contains(right, StringComparison.OrdinalIgnoreCase)
                || right.Contains(left, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased invariantly. For example, "GeForce RTX-4090
        /// (D)" becomes "geforcertx4090d".
        /// </summary>
        private static string NormalizeName(string value)
        {
            var builder = new StringBuilder(value.Length);

            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                    builder.Append(char.ToLowerInvariant(c));
            }

            return builder.ToString();
        }

        private static List<DeviceCandidate> EnumerateNvidiaPciDevices()
        {
            var results = new List<DeviceCandidate>();
            IntPtr set = SetupDiGetClassDevs(
                IntPtr.Zero,
                null,
                IntPtr.Zero,
                DIGCF_PRESENT | DIGCF_ALLCLASSES);

            // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE, which is -1.
            if (set == new IntPtr(-1))
                return results;

            try
            {
                // The loop ends only when SetupAPI reports ERROR_NO_MORE_ITEMS. Any other failure
                // skips that index.
                for (uint index = 0; ; index++)
                {
                    // SetupAPI requires cbSize to hold the marshalled structure size before each
                    // call.
                    var info = new SP_DEVINFO_DATA
                    {
                        cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>()
                    };

                    if (!SetupDiEnumDeviceInfo(set, index, ref info))
                    {
                        if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                            break;

                        continue;
                    }

                    string instanceId = GetInstanceId(set, ref info);
                    // Only instance IDs that start with PCI\ and contain VEN_10DE are kept.
                    if (string.IsNullOrWhiteSpace(instanceId) ||
                        !instanceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) ||
                        !instanceId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!TryGetUIntProperty(set, ref info, SPDRP_BUSNUMBER, out uint bus) ||
                        !TryGetUIntProperty(set, ref info, SPDRP_ADDRESS, out uint packedAddress))
                    {
                        continue;
                    }

                    // For PCI devices the address property packs the device number in the high
                    // word and the function in the low word. For example, 0x00020001 gives device
                    // 2, function 1.
                    uint device = (packedAddress >> 16) & 0xFFFF;
                    uint function = packedAddress & 0xFFFF;
                    // If the description cannot be read it is empty. NamesMatch then rejects that
                    // device, and it can only be picked by the single-device fallback.
                    string description = GetStringProperty(set, ref info, SPDRP_DEVICEDESC);

                    results.Add(new DeviceCandidate(
                        description,
                        new PciAddress(bus, device, function)));
                }
            }
            finally
            {
                // The device list is freed even when an exception leaves the loop.
                SetupDiDestroyDeviceInfoList(set);
            }

            return results;
        }

        private static string GetInstanceId(IntPtr set, ref SP_DEVINFO_DATA info)
        {
            // If the ID needs more than 1024 characters or the call fails, an empty string comes
            // back and the filter above skips the device.
            var buffer = new StringBuilder(1024);
            if (!SetupDiGetDeviceInstanceId(set, ref info, buffer, buffer.Capacity, out _))
                return string.Empty;

            return buffer.ToString();
        }

        private static string GetStringProperty(IntPtr set, ref SP_DEVINFO_DATA info, uint property)
        {
            byte[] buffer = new byte[2048];
            if (!SetupDiGetDeviceRegistryProperty(
                    set,
                    ref info,
                    property,
                    out _,
                    buffer,
                    (uint)buffer.Length,
                    out _))
            {
                return string.Empty;
            }

            // The buffer starts zeroed, so the whole 2048 bytes decode as UTF-16 and trimming the
            // NULs leaves just the text.
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }

        private static bool TryGetUIntProperty(
            IntPtr set,
            ref SP_DEVINFO_DATA info,
            uint property,
            out uint value)
        {
            byte[] buffer = new byte[4];
            value = 0;

            // The property must fill at least four bytes. The value is then read in machine byte
            // order.
            if (!SetupDiGetDeviceRegistryProperty(
                    set,
                    ref info,
                    property,
                    out uint _,
                    buffer,
                    (uint)buffer.Length,
                    out uint required) || required < 4)
            {
                return false;
            }

            value = BitConverter.ToUInt32(buffer, 0);
            return true;
        }

        /// <summary>
        /// Holds the bus, device and function triple that TryReadThermalChannels needs.
        /// </summary>
        private readonly record struct PciAddress(uint Bus, uint Device, uint Function);

        private sealed record DeviceCandidate(string Description, PciAddress Address)
        {
            public uint Function => Address.Function;
        }

        /// <summary>
        /// The field order mirrors the SetupAPI structure. The IntPtr field makes its size differ
        /// between 32-bit and 64-bit processes, which is why cbSize is computed at run time.
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }
    }
}
