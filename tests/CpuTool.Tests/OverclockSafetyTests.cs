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
        Assert.True(loaded.LastUpdatedUtc > DateTime.UtcNow.AddMinutes(-1));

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
        var both = new OverclockConflictResult { CoreClockChanged = true, VoltageChanged = true };
        Assert.Equal(OverclockConflictType.Multiple, both.Type);
        Assert.True(both.HasConflict);
    }
}
