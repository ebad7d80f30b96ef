using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace CpuTool.Tests;

public class ZenSmnRegisterMapTests
{
    [Fact]
    public void AModelWithoutKnownRegistersHasNoMap()
    {
        Assert.False(ZenSmnRegisterMap.TryGet(0x17, 0x71, out ZenSmnRegisterMap? map));
        Assert.Null(map);
    }
}
