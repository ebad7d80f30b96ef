/*
 * Checks three things about NvidiaVoltageState saved to the shared temporary profile. A new
 * NvidiaGpuControl picks up the saved state. Validating against a different GPU configuration
 * clears the stored overclock but keeps the fan settings. A truncated file loads as defaults.
 */
using CpuTool.Overclock.OC;

namespace CpuTool.Tests;

/// <summary>
/// These tests share the profile files with other tests, so they run serialized in that collection.
/// </summary>
[Collection("Profile")]
public class NvidiaVoltageStateTests
{
    /// <summary>
    /// Writes one state with non-zero values tagged with the given GPU configuration, and each test
    /// starts from this file.
    /// </summary>
    private static void SaveOverclockFor(string gpuConfiguration)
    {
        new NvidiaVoltageState
        {
            CoreOffsetMHz = 100,
            MemoryOffsetMHz = 500,
            PowerLimitWatts = 250,
            FanSpeedPercent = 60,
            ManualFanControlEnabled = true,
            SuppressExternalOverclockWarning = true,
            GpuConfiguration = gpuConfiguration
        }.Save();
    }

    [Fact]
    public void SavedSettingsReachTheNextControlForTheSameGpu()
    {
        SaveOverclockFor("GPU-A");

        var gpu = new NvidiaGpuControl();

        Assert.True(gpu.ValidateSavedOverclockStateForGpuConfiguration("GPU-A"));
        Assert.True(gpu.SuppressExternalOverclockWarning);
        Assert.True(gpu.HasSavedManualFanControl);
        Assert.Equal(60, gpu.SavedFanSpeedPercent);
        var state = NvidiaVoltageState.Load();
        Assert.Equal(100, state.CoreOffsetMHz);
        Assert.Equal(500, state.MemoryOffsetMHz);
        Assert.Equal(250u, state.PowerLimitWatts);
    }

    [Fact]
    public void AnotherGpuDiscardsTheSavedOverclockButKeepsTheFan()
    {
        SaveOverclockFor("GPU-A");

        // Validation rewrites the stored file. Load afterwards sees zeroed offsets and power
        // limit, the new configuration name, and manual fan control still on.
        Assert.False(new NvidiaGpuControl().ValidateSavedOverclockStateForGpuConfiguration("GPU-B"));

        var state = NvidiaVoltageState.Load();
        Assert.Equal(0, state.CoreOffsetMHz);
        Assert.Equal(0, state.MemoryOffsetMHz);
        Assert.Equal(0u, state.PowerLimitWatts);
        Assert.Equal("GPU-B", state.GpuConfiguration);
        Assert.True(state.ManualFanControlEnabled);
    }

    [Fact]
    public void DamagedFileGivesAFreshState()
    {
        SaveOverclockFor("GPU-A");
        // Overwrites the saved file with cut-off JSON, so both the constructor and Load have to
        // fall back to defaults instead of throwing.
        File.WriteAllText(TestProfile.FindFile("nvidia_voltage_state.json"), "{ \"CoreOffsetMHz\": ");

        var gpu = new NvidiaGpuControl();

        Assert.False(gpu.SuppressExternalOverclockWarning);
        Assert.False(gpu.HasSavedManualFanControl);
        Assert.Equal(0, NvidiaVoltageState.Load().CoreOffsetMHz);
    }
}
