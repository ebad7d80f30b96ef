using CpuTool.Hardware.IntelLegacy;

namespace CpuTool.Tests;

public class IntelLegacySensorEngineTests
{
    [Fact]
    public void WithoutThePawnIoDriverStartFailsAndNoSnapshotIsPublished()
    {
        using var engine = new IntelLegacySensorEngine(Environment.ProcessorCount);

        Assert.False(engine.Start());
        Assert.False(engine.TryGetLatestSnapshot(out var snapshot));
        Assert.Null(snapshot);
    }
}
