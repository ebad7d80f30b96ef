namespace AmdCpuSensorTest.AmdSensors;

/// <summary>
/// One source of AMD processor readings. Initialize never throws: it leaves IsAvailable false and
/// the cause in Errors. Update fills the snapshot and records its failures in Errors.
/// </summary>
public interface IAmdSensorProvider : IDisposable
{
    string Name { get; }

    bool IsAvailable { get; }

    IReadOnlyList<string> Errors { get; }

    void Initialize(AmdCpuInfo cpuInfo);

    void Update(AmdCpuSensorSnapshot snapshot);
}
