/*
 * Reports whether PawnIO is installed and which low-level backends an AMD family would map to,
 * without creating any family wrapper. The family lists match the ones used by PawnIoMsrAccess and
 * PawnIoSmnAccess. Both backend flags in the result are forced false when PawnIO is not installed,
 * and Status holds one message chosen by the first condition that fails.
 */
using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Safe PawnIO installation probe.
///
/// This only checks whether PawnIO is installed. It does not call LoadModule/Execute.
/// </summary>
public static class PawnIoProbe
{
    public static PawnIoProbeResult Probe(AmdCpuInfo cpuInfo)
    {
        if (cpuInfo == null)
        {
            throw new ArgumentNullException(nameof(cpuInfo));
        }

        bool isInstalled;

        try
        {
            isInstalled = PawnIo.IsInstalled;
        }
        catch
        {
            // If reading IsInstalled throws, a result with every flag false is returned
            // immediately and the family checks are skipped.
            return new PawnIoProbeResult
            {
                IsInstalled = false,
                MsrBackendSupported = false,
                SmnBackendSupported = false,
                Status = "PawnIO status check failed.",
            };
        }

        bool msrBackendSupported = false;
        bool smnBackendSupported = false;

        if (cpuInfo.IsAmd)
        {
            switch (cpuInfo.Family)
            {
                case 0x0F:
                case 0x10:
                case 0x11:
                case 0x12:
                case 0x14:
                case 0x15:
                case 0x16:
                case 0x17:
                case 0x19:
                case 0x1A:
                    msrBackendSupported = true;
                    break;
            }

            // SMN support is a subset of MSR support: only families 17h, 19h and 1Ah set both
            // flags.
            switch (cpuInfo.Family)
            {
                case 0x17:
                case 0x19:
                case 0x1A:
                    smnBackendSupported = true;
                    break;
            }
        }

        string status;

        // The conditions are tested in order, so a non-AMD CPU without PawnIO gets "not installed"
        // rather than the vendor message.
        if (!isInstalled)
        {
            status = "PawnIO is not installed.";
        }
        else if (!cpuInfo.IsAmd)
        {
            status = "PawnIO is installed, but detected CPU is not AMD.";
        }
        else if (!msrBackendSupported && !smnBackendSupported)
        {
            status =
                $"PawnIO is installed, but AMD Family {cpuInfo.Family:X}h " +
                "is not mapped to a low-level backend yet.";
        }
        else
        {
            status = "PawnIO is installed and AMD backend is supported.";
        }

        // For example, a Family 19h CPU without PawnIO gets both backend flags false here, even
        // though both switches set them true.
        return new PawnIoProbeResult
        {
            IsInstalled = isInstalled,
            MsrBackendSupported = isInstalled && msrBackendSupported,
            SmnBackendSupported = isInstalled && smnBackendSupported,
            Status = status,
        };
    }
}

public sealed class PawnIoProbeResult
{
    public bool IsInstalled { get; init; }
    public bool MsrBackendSupported { get; init; }
    public bool SmnBackendSupported { get; init; }
    public string Status { get; init; } = string.Empty;
}
