/*
 * Runs the AMD legacy engine with no sensor driver present and expects Start to fail, with no
 * snapshot published.
 */
using CpuTool.Hardware.AmdLegacy;

namespace CpuTool.Tests;

public class AmdLegacySensorEngineTests
{
    [Fact]
    public void WithoutASensorDriverStartFailsAndNoSnapshotIsPublished()
    {
        using var engine = new AmdLegacySensorEngine();

        Assert.False(engine.Start());
        Assert.False(engine.TryGetSnapshot(out var snapshot));
        Assert.Null(snapshot);
    }
}
