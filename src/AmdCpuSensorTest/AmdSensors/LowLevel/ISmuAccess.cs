namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Backend for the SMU power-management table. The provider that receives it disposes it.
/// </summary>
public interface ISmuAccess : IDisposable
{
    bool IsAvailable { get; }
    string LastError { get; }

    bool TryGetTableVersion(out string tableVersion);

    bool TryGetTableSize(out int tableSizeBytes);

    bool TryReadPmTable(Span<byte> destination, out int bytesRead);
}
