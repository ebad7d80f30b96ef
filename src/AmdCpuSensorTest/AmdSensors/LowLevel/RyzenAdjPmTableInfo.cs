namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// RyzenAdj PM table metadata with its raw table data.
/// </summary>
public sealed class RyzenAdjPmTableInfo
{
    public string Version { get; init; } = string.Empty;
    public int Size { get; init; }
    public byte[] RawData { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Integer division drops any trailing bytes that do not make up a whole float; 10 bytes gives
    /// 2.
    /// </summary>
    public int FloatCount => RawData.Length / sizeof(float);
}
