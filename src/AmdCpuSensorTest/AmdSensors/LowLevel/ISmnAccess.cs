namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Backend that reads the System Management Network address space of Family 17h and later.
/// </summary>
public interface ISmnAccess
{
    bool IsAvailable { get; }
    string BackendName { get; }

    bool TryRead(uint address, out uint value);
}
