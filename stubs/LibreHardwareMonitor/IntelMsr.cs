// Stand-in for the Intel MSR module of the PawnIO part of the LibreHardwareMonitorLib package,
// which no registry here serves. PawnIO is not installed here, so the module does not load
// (IsLoaded is false) and every MSR read reports failure (ReadMsr and Close come from PawnIoModule).
namespace LibreHardwareMonitor.PawnIo;

/// <summary>The Intel module: model-specific registers of the processor the caller runs on.</summary>
public sealed class IntelMsr : PawnIoModule
{
    public bool IsLoaded => PawnIo.IsInstalled;
}
