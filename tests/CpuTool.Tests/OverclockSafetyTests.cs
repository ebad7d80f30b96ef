/*
 * Checks the overclock safety pieces. The session marker makes a round trip through the temporary
 * profile. OverclockConflictResult derives one conflict type from its change flags.
 * OverclockConflictDetector compares the saved NVIDIA offsets with live ones set on the bridge's
 * test double.
 */
using System.Runtime.InteropServices;
using CpuTool.Overclock.OC;
using CpuTool.Overclock.Safety;

namespace CpuTool.Tests;

[Collection("Profile")]
public class OverclockSafetyTests
{
    [Fact]
    public void SessionMarkerRoundTripsAndADamagedMarkerNeverAsksForRecovery()
    {
        new OverclockSessionState { SessionInProgress = true, GpuVendor = "Nvidia", GpuConfiguration = "GPU-A" }.Save();

        var loaded = OverclockSessionState.Load();
        Assert.True(loaded.SessionInProgress);
        Assert.Equal("GPU-A", loaded.GpuConfiguration);
        // The initializer leaves LastUpdatedUtc unset, yet the loaded value falls within the last
        // minute.
        Assert.True(loaded.LastUpdatedUtc > DateTime.UtcNow.AddMinutes(-1));

        // A truncated marker loads as no session in progress, so no recovery is offered.
        File.WriteAllText(TestProfile.FindFile("overclock_session_state.json"), "{ \"SessionInProgress\": tru");
        Assert.False(OverclockSessionState.Load().SessionInProgress);
    }

    [Fact]
    public void ConflictTypeNamesTheSingleChangeOrMultiple()
    {
        Assert.Equal(OverclockConflictType.None, new OverclockConflictResult().Type);
        Assert.False(new OverclockConflictResult().HasConflict);
        Assert.Equal(OverclockConflictType.MemoryClock, new OverclockConflictResult { MemoryClockChanged = true }.Type);
        Assert.Equal(OverclockConflictType.Voltage, new OverclockConflictResult { VoltageChanged = true }.Type);
        // Two flags set together give Multiple rather than either single type.
        var both = new OverclockConflictResult { CoreClockChanged = true, VoltageChanged = true };
        Assert.Equal(OverclockConflictType.Multiple, both.Type);
        Assert.True(both.HasConflict);
    }

    [DllImport("FenroVio.NVAPIBridge.dll")]
    private static extern void TestDoubleSetLiveOffsets(int core, int memory, int boost);

    [Fact]
    public void ConflictDetectorReportsOnlyTheOffsetChangedOutsideTheApp()
    {
        new NvidiaVoltageState { CoreOffsetMHz = 100, MemoryOffsetMHz = 500, VoltageBoostPercent = 20 }.Save();
        var gpu = new NvidiaGpuControl();
        // The detector reads live offsets through the control, so the bridge has to be initialized
        // and a GPU detected before any check.
        Assert.True(gpu.Initialize(out _) && gpu.DetectFirstGpu(out _, out _));

        TestDoubleSetLiveOffsets(100, 500, 20);
        Assert.False(new OverclockConflictDetector().CheckNvidia(gpu).HasConflict);

        // Only the core offset moves, from the saved 100 to 150, so the result is CoreClock and
        // not Multiple.
        TestDoubleSetLiveOffsets(150, 500, 20);
        Assert.Equal(OverclockConflictType.CoreClock, new OverclockConflictDetector().CheckNvidia(gpu).Type);
    }
}
