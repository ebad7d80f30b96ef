/*
 * Saves a fan state whose mode, manual speed and curve all differ from the defaults, then loads it
 * back. A load that fell back to defaults would fail every assertion.
 */
using CpuTool.Overclock.FanControl;

namespace CpuTool.Tests;

[Collection("Profile")]
public class FanControlStateTests
{
    [Fact]
    public void SavedModeAndSpeedsComeBack()
    {
        new FanControlState
        {
            Mode = "Curve",
            ManualSpeedPercent = 45,
            CurveSpeeds = new[] { 25, 35, 45, 60, 75, 90, 100 }
        }.Save();

        var state = FanControlState.Load();

        Assert.Equal("Curve", state.Mode);
        Assert.Equal(45, state.ManualSpeedPercent);
        Assert.Equal(new[] { 25, 35, 45, 60, 75, 90, 100 }, state.CurveSpeeds);
    }
}
