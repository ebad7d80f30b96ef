using CpuTool.Overclock.OC;
using CpuTool.Overclock.OC.Nvidia;

namespace CpuTool.Tests;

/// <summary>
/// The request is checked before any driver call, so these run without the NVAPI bridge.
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
        request.Locks[0] = new NvApiVfCurveLockRequest(new NvApiVfPoint { FrequencyMHz = 1800 });
        request.Locks[NvApiVfCurveCore.MaxEditablePointIndex + 1] =
            new NvApiVfCurveLockRequest(new NvApiVfPoint { FrequencyMHz = 1800 });

        bool ok = new NvidiaGpuControl().TryApplyVfCurveRequest(request, out _, out string reason);

        Assert.False(ok);
        Assert.Contains($"#{NvApiVfCurveCore.MaxEditablePointIndex + 1}", reason);
    }
}
