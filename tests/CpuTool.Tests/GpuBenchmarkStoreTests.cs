namespace CpuTool.Tests;

[Collection("Profile")]
public class GpuBenchmarkStoreTests
{
    [Fact]
    public void LocalAppDataIsTheTemporaryProfile()
    {
        Assert.StartsWith(Path.GetTempPath(), TestProfile.LocalAppData);
    }
}
