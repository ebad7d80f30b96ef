using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors;

/// <summary>
/// Maps logical processors (in the numbering ThreadAffinityHelper uses) to dense core and compute
/// unit ids, so per-core readings can index the snapshot lists.
/// </summary>
public sealed class AmdCpuTopology
{
    public int PhysicalCoreCount { get; private init; }

    public IReadOnlyList<AmdLogicalProcessorInfo> LogicalProcessors { get; private init; } =
        Array.Empty<AmdLogicalProcessorInfo>();

    /// <summary>
    /// Reads each logical processor's APIC id with CPUID while pinned to it. Threads of one core
    /// share the APIC id divided by the threads per core; on Family 15h the two cores of a compute
    /// unit share it divided by the cores per unit. Where a processor cannot be pinned its index
    /// stands in for the APIC id. Ids are numbered densely in order of first appearance.
    /// </summary>
    public static AmdCpuTopology Detect(AmdCpuInfo cpuInfo)
    {
        if (cpuInfo == null)
        {
            throw new ArgumentNullException(nameof(cpuInfo));
        }

        int logicalCount = Math.Max(1, cpuInfo.LogicalProcessorCount);
        int threadsPerCore = Math.Max(1, logicalCount / Math.Max(1, cpuInfo.PhysicalCoreCount));
        bool hasTopologyExtensions =
            CpuIdReader.IsSupported && CpuIdReader.GetMaxExtendedFunction() >= 0x8000001E;

        // CPUID 8000_001E EBX[15:8] is cores per compute unit minus one on Family 15h.
        int coresPerComputeUnit = 1;
        if (cpuInfo.Family == 0x15 && hasTopologyExtensions)
        {
            coresPerComputeUnit = ((CpuIdReader.Read(unchecked((int)0x8000001E)).Ebx >> 8) & 0xFF) + 1;
        }

        var coreIds = new Dictionary<int, int>();
        var computeUnitIds = new Dictionary<int, int>();
        var processors = new List<AmdLogicalProcessorInfo>(logicalCount);

        for (int index = 0; index < logicalCount; index++)
        {
            int apicId = index;

            if (CpuIdReader.IsSupported)
            {
                // 8000_001E EAX is the extended APIC id; CPUID 1 EBX[31:24] holds its low 8 bits.
                ThreadAffinityHelper.TryRunOnLogicalProcessor(index, () =>
                {
                    apicId = hasTopologyExtensions
                        ? CpuIdReader.Read(unchecked((int)0x8000001E)).Eax
                        : (CpuIdReader.Read(1).Ebx >> 24) & 0xFF;
                });
            }

            int coreKey = apicId / threadsPerCore;
            int computeUnitKey = coreKey / coresPerComputeUnit;

            bool firstInCore = !coreIds.ContainsKey(coreKey);
            if (firstInCore)
            {
                coreIds[coreKey] = coreIds.Count;
            }

            bool firstInComputeUnit = !computeUnitIds.ContainsKey(computeUnitKey);
            if (firstInComputeUnit)
            {
                computeUnitIds[computeUnitKey] = computeUnitIds.Count;
            }

            processors.Add(new AmdLogicalProcessorInfo
            {
                LogicalProcessorIndex = index,
                CoreId = coreIds[coreKey],
                ComputeUnitId = computeUnitIds[computeUnitKey],
                IsPrimaryThreadInCore = firstInCore,
                IsPrimaryThreadInComputeUnit = firstInComputeUnit,
            });
        }

        return new AmdCpuTopology
        {
            PhysicalCoreCount = coreIds.Count,
            LogicalProcessors = processors,
        };
    }
}

public sealed class AmdLogicalProcessorInfo
{
    public int LogicalProcessorIndex { get; init; }
    public int CoreId { get; init; }
    public int ComputeUnitId { get; init; }
    public bool IsPrimaryThreadInCore { get; init; }
    public bool IsPrimaryThreadInComputeUnit { get; init; }
}
