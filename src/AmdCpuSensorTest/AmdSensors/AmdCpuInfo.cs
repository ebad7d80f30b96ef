using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors;

/// <summary>
/// Identity of the processor the providers read: vendor, brand, display family/model/stepping and
/// the core and thread counts. Detect reads it through CPUID.
/// </summary>
public sealed class AmdCpuInfo
{
    public bool IsAmd { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>Display family: base family plus extended family when the base family is 0Fh.</summary>
    public int Family { get; init; }

    /// <summary>Display model: extended model in the high nibble when the base family is 0Fh.</summary>
    public int Model { get; init; }

    public int Stepping { get; init; }

    public int PhysicalCoreCount { get; init; }

    public int LogicalProcessorCount { get; init; }

    /// <summary>
    /// Reads the processor this code runs on. Where CPUID is not available (a non-x86 machine) the
    /// result is a processor that is not AMD, so no provider accepts it.
    /// </summary>
    public static AmdCpuInfo Detect()
    {
        int logicalProcessors = Environment.ProcessorCount;

        if (!CpuIdReader.IsSupported)
        {
            return new AmdCpuInfo
            {
                PhysicalCoreCount = logicalProcessors,
                LogicalProcessorCount = logicalProcessors,
            };
        }

        // CPUID 1 EAX: stepping [3:0], base model [7:4], base family [11:8], extended model
        // [19:16], extended family [27:20].
        int signature = CpuIdReader.Read(1).Eax;
        int baseFamily = (signature >> 8) & 0xF;
        int baseModel = (signature >> 4) & 0xF;
        int family = baseFamily == 0xF ? baseFamily + ((signature >> 20) & 0xFF) : baseFamily;
        int model = baseFamily == 0xF ? (((signature >> 16) & 0xF) << 4) | baseModel : baseModel;
        bool isAmd = CpuIdReader.GetVendorString() == "AuthenticAMD";

        // From Family 17h on, CPUID 8000_001E EBX[15:8] is threads per core minus one. Earlier
        // families have no SMT (on 15h/16h the same field counts cores per compute unit).
        int threadsPerCore = 1;
        if (isAmd && family >= 0x17 && CpuIdReader.GetMaxExtendedFunction() >= 0x8000001E)
        {
            threadsPerCore = ((CpuIdReader.Read(unchecked((int)0x8000001E)).Ebx >> 8) & 0xFF) + 1;
        }

        return new AmdCpuInfo
        {
            IsAmd = isAmd,
            Name = CpuIdReader.GetProcessorBrandString(),
            Family = family,
            Model = model,
            Stepping = signature & 0xF,
            PhysicalCoreCount = Math.Max(1, logicalProcessors / threadsPerCore),
            LogicalProcessorCount = logicalProcessors,
        };
    }
}
