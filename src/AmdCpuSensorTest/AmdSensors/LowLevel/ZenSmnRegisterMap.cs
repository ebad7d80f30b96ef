namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// The SMN thermal registers of one range of Zen models: Tctl (bits 31:21 in 0.125 °C steps) and
/// one temperature register per CCD (bits 11:0, read only when the valid mask is set).
/// </summary>
public sealed class ZenSmnRegisterMap
{
    private const uint ThmTconCurTmp = 0x00059800;

    /// <summary>
    /// Known maps by family and model range; the first that holds the model wins. Tctl is
    /// THM_TCON_CUR_TMP on every Family 17h, 19h and 1Ah part. The CCD registers follow one
    /// another, 4 bytes apart, from THM_TCON_CUR_TMP plus an offset that depends on the model,
    /// and a CCD that is not fitted reads without its valid bit. Models without a known CCD
    /// layout get Tctl only (the last two entries).
    /// </summary>
    private static readonly ZenSmnRegisterMap[] KnownMaps =
    {
        Map(0x17, 0x00, 0x2F, 0x154, 4),  // Zen, Zen+
        Map(0x17, 0x30, 0x9F, 0x154, 8),  // Zen 2
        Map(0x17, 0xA0, 0xAF, 0x300, 8),
        Map(0x19, 0x00, 0x0F, 0x154, 8),  // Zen 3
        Map(0x19, 0x10, 0x1F, 0x300, 12), // server
        Map(0x19, 0x20, 0x3F, 0x154, 8),  // Zen 3
        Map(0x19, 0x40, 0x4F, 0x300, 8),
        Map(0x19, 0x50, 0x5F, 0x154, 8),  // Zen 3
        Map(0x19, 0x60, 0x7F, 0x308, 8),  // Zen 4 desktop
        Map(0x19, 0xA0, 0xAF, 0x300, 12), // server
        Map(0x1A, 0x00, 0xFF, 0x308, 8),
        Map(0x17, 0x00, 0xFF, 0, 0),
        Map(0x19, 0x00, 0xFF, 0, 0),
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

    private static ZenSmnRegisterMap Map(int family, int firstModel, int lastModel, uint ccdOffset, int ccdCount) => new()
    {
        Family = family,
        FirstModel = firstModel,
        LastModel = lastModel,
        TctlRegister = ThmTconCurTmp,
        CcdTemperatureRegisters = Enumerable.Range(0, ccdCount).Select(ccd => ThmTconCurTmp + ccdOffset + (uint)ccd * 4).ToArray()
    };

    public static bool TryGet(int family, int model, out ZenSmnRegisterMap? map)
    {
        map = Array.Find(KnownMaps, m => m.Family == family && model >= m.FirstModel && model <= m.LastModel);
        return map is not null;
    }
}
