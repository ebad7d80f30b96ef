namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Backend that reads model-specific registers on the processor the calling thread runs on.
/// </summary>
public interface IMsrAccess
{
    bool IsAvailable { get; }
    string BackendName { get; }

    bool TryRead(uint msr, out uint eax, out uint edx);
}
