namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// High-level PCI configuration-space reader.
///
/// This class delegates actual access to an IPciAccess implementation.
/// </summary>
public sealed class PciReader
{
    private readonly IPciAccess _access;

    public PciReader(IPciAccess access)
    {
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    public bool IsAvailable => _access.IsAvailable;
    public string BackendName => _access.BackendName;

    /// <summary>
    /// Reads one 32-bit PCI configuration register.
    ///
    /// Register must be DWORD-aligned (offset 0, 4, 8, 12, ...).
    /// </summary>
    public bool TryReadDword(
        byte bus,
        byte device,
        byte function,
        ushort register,
        out uint value)
    {
        value = 0;

        if (!_access.IsAvailable)
        {
            return false;
        }

        // Reads that are not DWORD-aligned are refused here and never reach the backend.
        if ((register & 0x3) != 0)
        {
            return false;
        }

        return _access.TryReadConfigDword(bus, device, function, register, out value);
    }

    /// <summary>
    /// Writes a 32-bit value to a PCI configuration register.
    ///
    /// Register must be DWORD-aligned (offset 0, 4, 8, 12, ...).
    /// </summary>
    public bool TryWriteSelectorDword(
        byte bus,
        byte device,
        byte function,
        ushort register,
        uint value)
    {
        if (!_access.IsAvailable)
        {
            return false;
        }

        if ((register & 0x3) != 0)
        {
            return false;
        }

        return _access.TryWriteConfigDword(bus, device, function, register, value);
    }

    /// <summary>
    /// Reads one byte from PCI configuration space.
    ///
    /// Because the underlying access method works on DWORD, this first reads the
    /// containing DWORD and then extracts the byte.
    /// </summary>
    public bool TryReadByte(
        byte bus,
        byte device,
        byte function,
        ushort register,
        out byte value)
    {
        value = 0;

        // For example, register 0x0E reads the DWORD at 0x0C and shifts right by 16 to get byte 2.
        ushort alignedRegister = (ushort)(register & ~0x3);
        if (!TryReadDword(bus, device, function, alignedRegister, out uint dword))
        {
            return false;
        }

        int shift = (register & 0x3) * 8;
        value = (byte)((dword >> shift) & 0xFF);
        return true;
    }

    /// <summary>
    /// Reads one 16-bit value from PCI configuration space.
    ///
    /// Offsets whose value would cross the containing DWORD are rejected.
    /// </summary>
    public bool TryReadWord(
        byte bus,
        byte device,
        byte function,
        ushort register,
        out ushort value)
    {
        value = 0;

        // Offset 3 within a DWORD would need a byte from the next DWORD, so it is rejected;
        // offsets 0–2 fit inside one read.
        if ((register & 0x3) == 0x3)
        {
            return false;
        }

        ushort alignedRegister = (ushort)(register & ~0x3);
        if (!TryReadDword(bus, device, function, alignedRegister, out uint dword))
        {
            return false;
        }

        int shift = (register & 0x3) * 8;
        value = (ushort)((dword >> shift) & 0xFFFF);
        return true;
    }
}
