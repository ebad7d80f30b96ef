namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Backend for PCI configuration space. PciReader hands it only DWORD-aligned registers.
/// </summary>
public interface IPciAccess
{
    bool IsAvailable { get; }
    string BackendName { get; }

    bool TryReadConfigDword(byte bus, byte device, byte function, ushort register, out uint value);

    bool TryWriteConfigDword(byte bus, byte device, byte function, ushort register, uint value);
}
