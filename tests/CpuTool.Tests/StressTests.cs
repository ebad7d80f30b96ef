using System.Diagnostics;

namespace CpuTool.Tests;

// Runs alone, so only the stress workers add to the process's CPU time.
[CollectionDefinition("CPU time", DisableParallelization = true)]
public class CpuTimeCollection
{
}

[Collection("CPU time")]
public class StressTests
{
    /// <summary>CPU time the process spent per second of wall time over the span.</summary>
    private static double CpuShareOver(TimeSpan span)
    {
        using var process = Process.GetCurrentProcess();
        TimeSpan cpuBefore = process.TotalProcessorTime;
        var wall = Stopwatch.StartNew();

        Thread.Sleep(span);

        process.Refresh();
        return (process.TotalProcessorTime - cpuBefore) / wall.Elapsed;
    }

    [Fact]
    public void CpuStressKeepsTwoThreadsBusyUntilStopped()
    {
        var engine = new CpuStressEngine();
        string? error = null;
        engine.ErrorDetected += message => error = message;

        engine.StartStandard(2);
        Thread.Sleep(200);
        double running = CpuShareOver(TimeSpan.FromSeconds(1));

        engine.Stop();
        // Stop does not wait for the workers; each one leaves at its next check of the token.
        Thread.Sleep(300);
        double stopped = CpuShareOver(TimeSpan.FromSeconds(1));

        // Two busy threads give close to 2 s a second on an idle machine; other work on it can take
        // much of that, hence the wide margins.
        Assert.True(running > 0.25, $"running: {running:F2} s of CPU time per second");
        Assert.True(stopped < running / 3, $"stopped: {stopped:F2}, running: {running:F2}");
        Assert.False(engine.IsRunning);
        Assert.Null(error);
    }
}
