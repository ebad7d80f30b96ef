using CpuTool.Tools.GpuStress;

namespace CpuTool.Tests;

public class StressTests
{
    [Fact]
    public void CpuStressRunsUntilStoppedAndARestartReplacesTheRun()
    {
        var engine = new CpuStressEngine();
        string? error = null;
        engine.ErrorDetected += message => error = message;

        engine.StartStandard(0);
        Assert.True(engine.IsRunning);
        engine.StartExtreme(Environment.ProcessorCount * 4);
        Assert.True(engine.IsRunning);
        Thread.Sleep(200);

        engine.Stop();
        Assert.False(engine.IsRunning);
        engine.Stop();
        Assert.False(engine.IsRunning);
        Assert.Null(error);
    }

    [Fact]
    public void GpuStressSummarySaysWhetherTheUserCancelled()
    {
        Assert.Equal("GPU test passed", new GpuStressResult().StatusText);
        Assert.Equal("Gpu test cancelled by user", new GpuStressResult { CancelledByUser = true }.StatusText);
    }
}
