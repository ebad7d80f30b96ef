namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Finds the PM table layout for a table version. The known versions are the layouts
/// RyzenPmTableDecoder holds, which it selects by version alone.
/// </summary>
public static class SmuTableRegistry
{
    public const string UnknownParserId = "unknown";

    public static bool TryFind(int family, int model, string tableVersion, out SmuTableDescriptor descriptor)
    {
        RyzenPmTableDecoded layout =
            RyzenPmTableDecoder.Decode(new RyzenAdjPmTableInfo { Version = tableVersion });

        if (!layout.IsKnownLayout)
        {
            descriptor = null!;
            return false;
        }

        // The decoder holds no table size, so the backend's size is used.
        descriptor = new SmuTableDescriptor { ParserId = layout.LayoutName, ExpectedSizeBytes = 0 };
        return true;
    }

    public static SmuTableDescriptor CreateUnknown(int family, int model, string tableVersion, int tableSizeBytes)
    {
        return new SmuTableDescriptor { ParserId = UnknownParserId, ExpectedSizeBytes = tableSizeBytes };
    }
}

public sealed class SmuTableDescriptor
{
    /// <summary>The layout that parses the table; "unknown" means it is not parsed.</summary>
    public string ParserId { get; init; } = SmuTableRegistry.UnknownParserId;

    /// <summary>The table size in bytes; 0 or less means the backend's reported size.</summary>
    public int ExpectedSizeBytes { get; init; }
}
