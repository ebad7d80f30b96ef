// Stand-in for the PawnIO part of the LibreHardwareMonitorLib package, which no registry here
// serves. PawnIO is a Windows kernel driver with signed modules; it is not here, so IsInstalled is
// false, no module loads, and every read reports failure (false, or an exception where the read
// returns the value itself). The AMD family modules throw from their constructors when the driver
// is missing, as their callers expect. Only the members this project calls are held.
namespace LibreHardwareMonitor.PawnIo;

public static class PawnIo
{
    /// <summary>Whether the PawnIO driver is installed on this machine.</summary>
    public static bool IsInstalled => false;
}

/// <summary>
/// A PawnIO module that reads model-specific registers; it loads only when the driver is installed.
/// </summary>
public abstract class PawnIoModule
{
    protected InvalidOperationException NotLoaded() =>
        new($"The PawnIO module {GetType().Name} is not loaded.");

    protected void ThrowIfNotLoaded()
    {
        if (!PawnIo.IsInstalled)
            throw NotLoaded();
    }

    public bool ReadMsr(uint index, ref uint eax, ref uint edx) => false;

    public void Close()
    {
    }
}

/// <summary>The AMD Family 0Fh module: MSRs and the thermtrip register.</summary>
public sealed class AmdFamily0F : PawnIoModule
{
    public AmdFamily0F() => ThrowIfNotLoaded();

    public uint GetThermtrip(int cpuIndex, uint coreIndex) => throw NotLoaded();
}

/// <summary>The AMD Family 10h–16h module: MSRs, miscellaneous-control PCI registers, SMU.</summary>
public sealed class AmdFamily10 : PawnIoModule
{
    public AmdFamily10() => ThrowIfNotLoaded();

    public uint ReadMiscCtl(int cpuIndex, uint register) => throw NotLoaded();

    public uint ReadSmu(uint address) => throw NotLoaded();

    public void MeasureTscMultiplier(out long ctrPerTick, out long cofVid) => throw NotLoaded();
}

/// <summary>The AMD Family 17h+ module: MSRs and the SMN address space.</summary>
public sealed class AmdFamily17 : PawnIoModule
{
    public AmdFamily17() => ThrowIfNotLoaded();

    public uint ReadSmn(uint address) => throw NotLoaded();
}

/// <summary>The NVIDIA GPU module: the thermal channels of a GPU at a PCI address.</summary>
public sealed class Nvidia
{
    public bool IsLoaded => PawnIo.IsInstalled;

    public bool TryReadThermalChannels(uint bus, uint device, uint function, float?[] channels) => false;
}
