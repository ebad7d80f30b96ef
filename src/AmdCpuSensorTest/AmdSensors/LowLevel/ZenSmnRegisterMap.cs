namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// The SMN thermal registers of one range of Zen models: Tctl (bits 31:21 in 0.125 °C steps) and
/// one temperature register per CCD (bits 11:0, read only when the valid mask is set).
/// </summary>
public sealed class ZenSmnRegisterMap
{
    /// <summary>
    /// Known maps by family and model range. This repository gives no SMN address for the Tctl or
    /// CCD temperature registers, so none is listed yet and every lookup misses; the Zen provider
    /// then reads its temperatures through its other backends.
    /// </summary>
    private static readonly ZenSmnRegisterMap[] KnownMaps = Array.Empty<ZenSmnRegisterMap>();

    public int Family { get; init; }
    public int FirstModel { get; init; }
    public int LastModel { get; init; }

    public uint? TctlRegister { get; init; }
    public IReadOnlyList<uint> CcdTemperatureRegisters { get; init; } = Array.Empty<uint>();

    /// <summary>
    /// (raw &amp; 0xFFF) · 0.125 − 305 is a plausible temperature only when bit 11 is set, so the
    /// CCD registers carry their valid flag there.
    /// </summary>
    public bool CcdRequiresValidBit { get; init; } = true;
    public uint CcdValidMask { get; init; } = 0x800;

    public static bool TryGet(int family, int model, out ZenSmnRegisterMap? map)
    {
        map = Array.Find(KnownMaps, m => m.Family == family && model >= m.FirstModel && model <= m.LastModel);
        return map is not null;
    }
}
