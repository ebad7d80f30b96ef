/*
 * Scans PCI configuration space through a PciReader and lists the functions that respond,
 * identifying each one by the vendor and device IDs in the dword at offset 0. A full scan walks
 * buses 0-255 and devices 0-31. It reads function 0 first and probes functions 1-7 only when the
 * header type marks the device as multi-function. AMD filtering compares the vendor ID with
 * 0x1022, either over a full scan or by searching every bus for one device and function number.
 * When the reader is unavailable, each method returns an empty list or false.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Low-level PCIe configuration-space device enumerator.
///
/// This class talks only to IPciAccess/PciReader.
/// It does not use WMI, System.IO.Ports, Process, files, registry, or cmd.exe.
/// </summary>
public sealed class PciDeviceEnumerator
{
    /// <summary>
    /// EnumerateAmd and TryFindAmdDevice compare against this value; PciDeviceInfo.IsAmd repeats
    /// the same constant.
    /// </summary>
    private const ushort AMD_VENDOR_ID = 0x1022;

    private readonly PciReader _pciReader;

    public PciDeviceEnumerator(PciReader pciReader)
    {
        _pciReader = pciReader ?? throw new ArgumentNullException(nameof(pciReader));
    }

    /// <summary>
    /// Enumerates all responding PCI functions for bus 0-255, device 0-31, function 0-7.
    /// </summary>
    public IReadOnlyList<PciDeviceInfo> EnumerateAll()
    {
        var devices = new List<PciDeviceInfo>();

        if (!_pciReader.IsAvailable)
        {
            return devices;
        }

        // 256 buses times 32 devices gives 8192 function-0 reads before any multi-function
        // probing.
        for (int bus = 0; bus <= 255; bus++)
        {
            for (int device = 0; device <= 31; device++)
            {
                EnumerateDevice((byte)bus, (byte)device, devices);
            }
        }

        return devices;
    }

    /// <summary>
    /// Enumerates all AMD PCI functions found on the system.
    /// </summary>
    public IReadOnlyList<PciDeviceInfo> EnumerateAmd()
    {
        // Filters after a full scan, so it makes as many configuration reads as EnumerateAll.
        IReadOnlyList<PciDeviceInfo> all = EnumerateAll();
        var results = new List<PciDeviceInfo>();

        foreach (PciDeviceInfo d in all)
        {
            if (d.VendorId == AMD_VENDOR_ID)
            {
                results.Add(d);
            }
        }

        return results;
    }

    /// <summary>
    /// Attempts to find a specific AMD device/function on any bus.
    /// </summary>
    public bool TryFindAmdDevice(
        byte deviceNumber,
        byte functionNumber,
        out PciDeviceInfo? result)
    {
        result = null;

        if (!_pciReader.IsAvailable)
        {
            return false;
        }

        // Returns the first match in bus order, so later buses with the same device and function
        // are never read; the header type is not consulted here.
        for (int bus = 0; bus <= 255; bus++)
        {
            if (TryReadDevice((byte)bus, deviceNumber, functionNumber, out PciDeviceInfo? d) &&
                d != null &&
                d.VendorId == AMD_VENDOR_ID)
            {
                result = d;
                return true;
            }
        }

        return false;
    }

    private void EnumerateDevice(
        byte bus,
        byte device,
        List<PciDeviceInfo> devices)
    {
        if (!TryReadDevice(bus, device, 0, out PciDeviceInfo? function0) || function0 == null)
        {
            return;
        }

        devices.Add(function0);

        // Offset 0x0E is extracted by TryReadByte from the dword at 0x0C; if that read fails,
        // function 0 stays in the list but functions 1-7 are not probed.
        if (!_pciReader.TryReadByte(bus, device, 0, 0x0E, out byte headerType))
        {
            return;
        }

        // Bit 7 of the header type marks a multi-function device: a header type of 0x80 sets it,
        // 0x00 does not.
        bool multiFunction = (headerType & 0x80) != 0;
        if (!multiFunction)
        {
            return;
        }

        for (byte function = 1; function < 8; function++)
        {
            if (TryReadDevice(bus, device, function, out PciDeviceInfo? d) && d != null)
            {
                devices.Add(d);
            }
        }
    }

    private bool TryReadDevice(
        byte bus,
        byte device,
        byte function,
        out PciDeviceInfo? result)
    {
        result = null;

        if (!_pciReader.TryReadDword(bus, device, function, 0x00, out uint vendorDevice))
        {
            return false;
        }

        // The low 16 bits are the vendor ID and the high 16 bits the device ID, so 0x14501022
        // gives vendor 0x1022 and device 0x1450.
        ushort vendorId = (ushort)(vendorDevice & 0xFFFF);
        ushort deviceId = (ushort)((vendorDevice >> 16) & 0xFFFF);

        // All-ones is what a read returns when no function responds at that address; a vendor ID
        // of 0 is also treated as empty.
        if (vendorId == 0xFFFF || vendorId == 0)
        {
            return false;
        }

        result = new PciDeviceInfo
        {
            Bus = bus,
            Device = device,
            Function = function,
            VendorId = vendorId,
            DeviceId = deviceId,
        };

        return true;
    }
}

public sealed class PciDeviceInfo
{
    public byte Bus { get; init; }
    public byte Device { get; init; }
    public byte Function { get; init; }
    public ushort VendorId { get; init; }
    public ushort DeviceId { get; init; }

    /// <summary>
    /// Bus and device are printed as two hex digits and the function as a plain number, so bus 0,
    /// device 0x18, function 3 gives "00:18.3".
    /// </summary>
    public string Address => $"{Bus:X2}:{Device:X2}.{Function}";

    public bool IsAmd => VendorId == 0x1022;

    public override string ToString()
    {
        return
            $"{Address}  " +
            $"VID={VendorId:X4} " +
            $"DID={DeviceId:X4}";
    }
}
