/*
 * Mirrors Windows display kernel-thunk (D3DKMT) structures so managed code can open an adapter by
 * device name, query adapter, node and performance statistics, and close the adapter again. The
 * hAdapter filled in by D3DKMT_OPENADAPTERFROMDEVICENAME is what D3DKMT_QUERYADAPTERINFO and
 * D3DKMT_CLOSEADAPTER take. D3DKMT_QUERYSTATISTICS is keyed by adapter LUID, and its Type picks
 * which union member is the input and which part of its result is filled. The native side reads
 * these structs as raw memory, so their field order, widths and alignment must match the native
 * definitions exactly.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Wdk.Graphics.Direct3D;

/// <summary>
/// Default alignment puts 4 bytes of padding after PhysicalAdapterIndex. MemoryFrequency then sits
/// at offset 8, FanRPM at 48, Power at 52, Temperature at 56 and PowerStateOverride at 60, and the
/// size rounds up to 64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_ADAPTER_PERFDATA
{
    internal uint PhysicalAdapterIndex;

    internal ulong MemoryFrequency;

    internal ulong MaxMemoryFrequency;

    internal ulong MaxMemoryFrequencyOC;

    internal ulong MemoryBandwidth;

    internal ulong PCIEBandwidth;

    internal uint FanRPM;

    internal uint Power;

    internal uint Temperature;

    internal byte PowerStateOverride;
}

/// <summary>
/// Fields land at offsets 0, 8, 16, 24, 28 and 32. The 36 used bytes pad to a size of 40 because
/// the struct holds ulongs.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_ADAPTER_PERFDATACAPS
{
    internal uint PhysicalAdapterIndex;

    internal ulong MaxMemoryBandwidth;

    internal ulong MaxPCIEBandwidth;

    internal uint MaxFanRPM;

    internal uint TemperatureMax;

    internal uint TemperatureWarning;
}

/// <summary>
/// Values are implicit, counting from UNKNOWN = 0 to DML_PYTORCH = 20, which makes MAX 21.
/// Inserting or reordering members would shift every later value.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal enum D3DKMT_CLIENTHINT : int
{
    D3DKMT_CLIENTHINT_UNKNOWN,

    D3DKMT_CLIENTHINT_OPENGL,

    D3DKMT_CLIENTHINT_CDD,

    D3DKMT_CLIENTHINT_OPENCL,

    D3DKMT_CLIENTHINT_VULKAN,

    D3DKMT_CLIENTHINT_CUDA,

    D3DKMT_CLIENTHINT_RESERVED,

    D3DKMT_CLIENTHINT_DX7,

    D3DKMT_CLIENTHINT_DX8,

    D3DKMT_CLIENTHINT_DX9,

    D3DKMT_CLIENTHINT_DX10,

    D3DKMT_CLIENTHINT_DX11,

    D3DKMT_CLIENTHINT_DX12,

    D3DKMT_CLIENTHINT_9ON12,

    D3DKMT_CLIENTHINT_11ON12,

    D3DKMT_CLIENTHINT_MFT_ENCODE,

    D3DKMT_CLIENTHINT_GLON12,

    D3DKMT_CLIENTHINT_CLON12,

    D3DKMT_CLIENTHINT_DML_TENSORFLOW,

    D3DKMT_CLIENTHINT_ONEAPI_LEVEL0,

    D3DKMT_CLIENTHINT_DML_PYTORCH,

    D3DKMT_CLIENTHINT_MAX,
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_CLOSEADAPTER
{
    /// <summary>
    /// This is the same handle value the open call wrote into its hAdapter.
    /// </summary>
    internal uint hAdapter;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_GPUVERSION
{
    internal uint PhysicalAdapterIndex;

    /// <summary>
    /// Both version fields are fixed-length character arrays stored inline, not string references,
    /// so the struct has no pointers in it.
    /// </summary>
    internal __char_32 BiosVersion;

    internal __char_32 GpuArchitecture;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal enum D3DKMT_MEMORY_SEGMENT_GROUP : int
{
    D3DKMT_MEMORY_SEGMENT_GROUP_LOCAL = 0,

    D3DKMT_MEMORY_SEGMENT_GROUP_NON_LOCAL = 1,
}

/// <summary>
/// Pack = 1 places NodeData directly after the 4-byte index, with no alignment padding before it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_NODEMETADATA
{
    internal uint NodeOrdinalAndAdapterIndex;

    internal DXGK_NODEMETADATA NodeData;
}

/// <summary>
/// Offsets run 0, 4, 8, 16, 24, 32, 36 and 40. Four bytes of padding then align
/// MaxTransitionLatency at 48, for a size of 56.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_NODE_PERFDATA
{
    internal uint NodeOrdinal;

    internal uint PhysicalAdapterIndex;

    internal ulong Frequency;

    internal ulong MaxFrequency;

    internal ulong MaxFrequencyOC;

    internal uint Voltage;

    internal uint VoltageMax;

    internal uint VoltageMaxOC;

    internal ulong MaxTransitionLatency;
}

[StructLayout(LayoutKind.Sequential)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_OPENADAPTERFROMDEVICENAME
{
    /// <summary>
    /// This is a raw pointer to a UTF-16 string, so the string must stay fixed in memory for the
    /// whole call.
    /// </summary>
    internal PCWSTR pDeviceName;

    /// <summary>
    /// hAdapter and AdapterLuid are outputs filled in by the open call, and pDeviceName is the only
    /// input.
    /// </summary>
    internal uint hAdapter;

    internal LUID AdapterLuid;
}

[StructLayout(LayoutKind.Sequential)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal unsafe struct D3DKMT_QUERYADAPTERINFO
{
    internal uint hAdapter;

    internal KMTQUERYADAPTERINFOTYPE Type;

    /// <summary>
    /// The buffer's layout depends on Type. The caller allocates it and sets PrivateDriverDataSize
    /// to its byte size, so the two must describe the same memory.
    /// </summary>
    internal void* pPrivateDriverData;

    internal uint PrivateDriverDataSize;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS
{
    internal D3DKMT_QUERYSTATISTICS_TYPE Type;

    internal LUID AdapterLuid;

    /// <summary>
    /// This process handle matters only for process-scoped query types. Adapter-wide types ignore
    /// it.
    /// </summary>
    internal HANDLE hProcess;

    /// <summary>
    /// The result is itself a union, and Type decides which of its parts the call fills.
    /// </summary>
    internal D3DKMT_QUERYSTATISTICS_RESULT QueryResult;

    internal _Anonymous_e__Union Anonymous;

    /// <summary>
    /// Every member starts at offset 0, so writing one overwrites the others and the union is as
    /// large as its largest member. Pairs such as QuerySegment and QueryProcessSegment share a type
    /// and differ only in name, one for each query type.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT QuerySegment;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT QueryProcessSegment;

        [FieldOffset(0)]
        internal D3DKMT_MEMORY_SEGMENT_GROUP QueryProcessSegmentGroup;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_NODE QueryNode;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_NODE QueryProcessNode;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_VIDPNSOURCE QueryVidPnSource;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_VIDPNSOURCE QueryProcessVidPnSource;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_PHYSICAL_ADAPTER QueryPhysAdapter;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_ADAPTER2 QueryAdapter2;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT2 QuerySegment2;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_ADAPTER2 QueryProcessAdapter2;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT2 QueryProcessSegment2;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_PROCESS_SEGMENT_GROUP2 QueryProcessSegmentGroup2;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_USAGE QuerySegmentUsage;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_GROUP_USAGE QuerySegmentGroupUsage;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_NODE2 QueryNode2;

        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_NODE2 QueryProcessNode2;
    }
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION
{
    internal uint NbSegments;

    internal uint NodeCount;

    internal uint VidPnSourceCount;

    internal uint VSyncEnabled;

    internal uint TdrDetectedCount;

    /// <summary>
    /// The signed long sits among unsigned counters, so its sign must be kept to match the native
    /// field.
    /// </summary>
    internal long ZeroLengthDmaBuffers;

    internal ulong RestartedPeriod;

    internal D3DKMT_QUERYSTATSTICS_REFERENCE_DMA_BUFFER ReferenceDmaBuffer;

    internal D3DKMT_QUERYSTATSTICS_RENAMING Renaming;

    internal D3DKMT_QUERYSTATSTICS_PREPRATION Preparation;

    internal D3DKMT_QUERYSTATSTICS_PAGING_FAULT PagingFault;

    internal D3DKMT_QUERYSTATSTICS_PAGING_TRANSFER PagingTransfer;

    internal D3DKMT_QUERYSTATSTICS_SWIZZLING_RANGE SwizzlingRange;

    internal D3DKMT_QUERYSTATSTICS_LOCKS Locks;

    internal D3DKMT_QUERYSTATSTICS_ALLOCATIONS Allocations;

    internal D3DKMT_QUERYSTATSTICS_TERMINATIONS Terminations;

    internal D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION_FLAGS Flags;

    /// <summary>
    /// Reserved is an inline array that keeps the struct at its native size.
    /// </summary>
    internal __ulong_7 Reserved;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_COMMITMENT_DATA
{
    internal ulong TotalBytesEvictedFromProcess;

    internal __ulong_5 BytesBySegmentPreference;
}

/// <summary>
/// The uint Count is followed by 4 bytes of padding, so Bytes lands at offset 8 and the struct is
/// 16 bytes.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_COUNTER
{
    internal uint Count;

    internal ulong Bytes;
}

/// <summary>
/// The embedded 16-byte counter is followed by two uints, for a total of 24 bytes.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_DMA_BUFFER
{
    internal D3DKMT_QUERYSTATISTICS_COUNTER Size;

    internal uint AllocationListBytes;

    internal uint PatchLocationListBytes;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE_INFORMATION
{
    internal uint PacketSubmited;

    internal uint PacketCompleted;

    internal uint PacketPreempted;

    internal uint PacketFaulted;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_MEMORY
{
    internal ulong TotalBytesEvicted;

    internal uint AllocsCommitted;

    internal uint AllocsResident;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_MEMORY_USAGE
{
    internal ulong AllocatedBytes;

    internal ulong FreeBytes;

    internal ulong ZeroBytes;

    internal ulong ModifiedBytes;

    internal ulong StandbyBytes;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_NODE_INFORMATION
{
    internal D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION GlobalInformation;

    internal D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION SystemInformation;

    /// <summary>
    /// Per-node frequency and voltage data is embedded by value, so its 56-byte layout is part of
    /// this struct's size.
    /// </summary>
    internal D3DKMT_NODE_PERFDATA NodePerfData;

    internal __uint_3 Reserved;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PACKET_INFORMATION
{
    internal __D3DKMT_QUERYSTATISTICS_QUEUE_PACKET_TYPE_INFORMATION_8 QueuePacket;

    internal __D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE_INFORMATION_4 DmaPacket;
}

/// <summary>
/// Groups the performance data, capabilities and version blocks for a single physical adapter, each
/// embedded by value.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PHYSICAL_ADAPTER_INFORMATION
{
    internal D3DKMT_ADAPTER_PERFDATA AdapterPerfData;

    internal D3DKMT_ADAPTER_PERFDATACAPS AdapterPerfDataCaps;

    internal D3DKMT_GPUVERSION GpuVersion;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_POLICY
{
    internal __ulong_5 PreferApertureForRead;

    internal __ulong_5 PreferAperture;

    internal ulong MemResetOnPaging;

    internal ulong RemovePagesFromWorkingSetOnPaging;

    internal ulong MigrationEnabled;
}

/// <summary>
/// Pack = 0 selects the default packing, so this attribute changes nothing compared with leaving it
/// off.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 0)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PREEMPTION_INFORMATION
{
    internal __uint_16 PreemptionCounter;
}
