namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// The SMN thermal registers of one range of Zen models: Tctl (bits 31:21 in 0.125 °C steps) and
/// one temperature register per CCD (bits 11:0, read only when the valid mask is set).
/// </summary>
public sealed class ZenSmnRegisterMap
{
    private const uint ThmTconCurTmp = 0x00059800;
    private const uint Zen2CcdTemperatureBase = 0x00059954;
    private const uint Zen4CcdTemperatureBase = 0x00059B08;

    /// <summary>
    /// Known maps by family and model range. Tctl is THM_TCON_CUR_TMP on every Zen part; the CCD
    /// registers follow one another, 4 bytes apart, from a base that Zen 4 moved. Zen 1 has none,
    /// and a CCD that is not fitted reads without its valid bit. The Zen 3 and Zen 4 server models
    /// (Family 19h, 10h–1Fh and A0h–AFh) are not mapped.
    /// </summary>
    private static readonly ZenSmnRegisterMap[] KnownMaps =
    {
        new() { Family = 0x17, FirstModel = 0x00, LastModel = 0x2F, TctlRegister = ThmTconCurTmp },
        new() { Family = 0x17, FirstModel = 0x30, LastModel = 0xFF, TctlRegister = ThmTconCurTmp, CcdTemperatureRegisters = CcdRegisters(Zen2CcdTemperatureBase) },
        new() { Family = 0x19, FirstModel = 0x60, LastModel = 0x7F, TctlRegister = ThmTconCurTmp, CcdTemperatureRegisters = CcdRegisters(Zen4CcdTemperatureBase) },
        new() { Family = 0x19, FirstModel = 0x00, LastModel = 0x0F, TctlRegister = ThmTconCurTmp, CcdTemperatureRegisters = CcdRegisters(Zen2CcdTemperatureBase) },
        new() { Family = 0x19, FirstModel = 0x20, LastModel = 0x5F, TctlRegister = ThmTconCurTmp, CcdTemperatureRegisters = CcdRegisters(Zen2CcdTemperatureBase) },
        new() { Family = 0x1A, FirstModel = 0x00, LastModel = 0xFF, TctlRegister = ThmTconCurTmp, CcdTemperatureRegisters = CcdRegisters(Zen4CcdTemperatureBase) },
    };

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

    private static uint[] CcdRegisters(uint first) =>
        Enumerable.Range(0, 8).Select(ccd => first + (uint)ccd * 4).ToArray();

    public static bool TryGet(int family, int model, out ZenSmnRegisterMap? map)
    {
        map = Array.Find(KnownMaps, m => m.Family == family && model >= m.FirstModel && model <= m.LastModel);
        return map is not null;
    }
}
