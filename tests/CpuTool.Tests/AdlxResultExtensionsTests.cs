using CpuTool.Overclock.OC.Amd;

namespace CpuTool.Tests;

public class AdlxResultExtensionsTests
{
    [Theory]
    [InlineData((int)AdlxResult.Ok)]
    [InlineData((int)AdlxResult.AlreadyEnabled)]
    [InlineData((int)AdlxResult.AlreadyInitialized)]
    public void AlreadyDoneCountsAsSuccess(int code)
    {
        var result = (AdlxResult)code;
        Assert.True(result.IsSuccess());
        Assert.False(result.IsFailure());
    }

    [Fact]
    public void OtherCodesFailAndSayWhy()
    {
        Assert.True(AdlxResult.NotSupported.IsFailure());
        Assert.Contains("not supported", AdlxResult.NotSupported.GetDescription());

        var unknown = (AdlxResult)42;
        Assert.True(unknown.IsFailure());
        Assert.Contains("42", unknown.GetDescription());
    }
}
