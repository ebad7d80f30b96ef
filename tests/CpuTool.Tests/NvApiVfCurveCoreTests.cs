/*
 * Drives the V/F curve apply path of NvidiaGpuControl. A request is first checked against the
 * editable point range, then a full apply runs against the native bridge's test double. Two bridge
 * functions seed that double's curve and report which targets it was sent.
 */
using System.Runtime.InteropServices;
using CpuTool.Overclock.OC;
using CpuTool.Overclock.OC.Nvidia;

namespace CpuTool.Tests;

/// <summary>
/// A bad request is refused before any driver call; an apply runs against the NVAPI bridge's test
/// double, whose V/F curve no other test touches.
/// </summary>
public class NvApiVfCurveCoreTests
{
    [Fact]
    public void EmptyRequestIsRefused()
    {
        bool ok = new NvidiaGpuControl().TryApplyVfCurveRequest(
            new NvApiVfCurveApplyRequest(), out var result, out string reason);

        Assert.False(ok);
        Assert.Equal("No V/F points to apply.", reason);
        Assert.Empty(result.Entries);
    }

    [Fact]
    public void PointsPastTheEditableRangeAreRefused()
    {
        var editable = NvApiVfCurveCore.GetEditablePoints();
        Assert.Contains(NvApiVfCurveCore.MinEditablePointIndex, editable);
        Assert.Contains(NvApiVfCurveCore.MaxEditablePointIndex, editable);

        var request = new NvApiVfCurveApplyRequest();
        // Locks is keyed by curve point index. Index 0 is in range, so only the entry one past
        // MaxEditablePointIndex makes the request fail, and the reason names that index with a
        // leading #.
        request.Locks[0] = new NvApiVfCurveLockRequest(new NvApiVfPoint { FrequencyMHz = 1800 });
        request.Locks[NvApiVfCurveCore.MaxEditablePointIndex + 1] =
            new NvApiVfCurveLockRequest(new NvApiVfPoint { FrequencyMHz = 1800 });

        bool ok = new NvidiaGpuControl().TryApplyVfCurveRequest(request, out _, out string reason);

        Assert.False(ok);
        Assert.Contains($"#{NvApiVfCurveCore.MaxEditablePointIndex + 1}", reason);
    }

    /// <summary>
    /// Seeds the test double's V/F curve with count points, which the later TryGetVfCurve reads
    /// back.
    /// </summary>
    [DllImport("FenroVio.NVAPIBridge.dll")]
    private static extern void TestDoubleSetVfCurve(NvApiVfPoint[] points, uint count);

    /// <summary>
    /// Fills indices and targets with what the last apply sent to the double and returns how many
    /// targets there were.
    /// </summary>
    [DllImport("FenroVio.NVAPIBridge.dll")]
    private static extern uint TestDoubleGetSentTargets([Out] uint[] indices, [Out] int[] targets);

    [Fact]
    public void ApplySendsOnlyTheChangedPointAndReadsItBack()
    {
        NvApiVfPoint[] stock =
        [
            new() { FrequencyMHz = 1500, VoltageMillivolts = 800, IsActive = 1 },
            new() { FrequencyMHz = 1700, VoltageMillivolts = 900, IsActive = 1 },
            new() { FrequencyMHz = 1900, VoltageMillivolts = 1000, IsActive = 1 },
        ];
        TestDoubleSetVfCurve(stock, (uint)stock.Length);
        var gpu = new NvidiaGpuControl();
        Assert.True(gpu.TryGetVfCurve(out var points, out _));
        Assert.Equal(stock, points);

        var request = new NvApiVfCurveApplyRequest();
        // Point 0 is locked at its stock values and point 1 with a 100 MHz offset, so 1700 + 100
        // gives the 1800 MHz target. Only index 1 is sent, yet both locks come back as applied
        // entries, and the curve then reads as modified.
        request.Locks[0] = new NvApiVfCurveLockRequest(stock[0]);
        request.Locks[1] = new NvApiVfCurveLockRequest(stock[1] with { FrequencyOffsetMHz = 100 });
        Assert.True(gpu.TryApplyVfCurveRequest(request, out var result, out string reason), reason);

        var indices = new uint[stock.Length];
        var targets = new int[stock.Length];
        Assert.Equal(1u, TestDoubleGetSentTargets(indices, targets));
        Assert.Equal((1u, 1800), (indices[0], targets[0]));
        Assert.Equal(2, result.Entries.Count(entry => entry.Applied));
        Assert.True(gpu.TryIsVfCurveModified(out bool modified, out _) && modified);
    }
}
