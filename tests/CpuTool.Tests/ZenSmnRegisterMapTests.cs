using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace CpuTool.Tests;

public class ZenSmnRegisterMapTests
{
    [Fact]
    public void ZenModelsGetTctlAndTheirGenerationsCcdRegisters()
    {
        Assert.True(ZenSmnRegisterMap.TryGet(0x17, 0x71, out ZenSmnRegisterMap? zen2));
        Assert.Equal(0x00059800u, zen2!.TctlRegister);
        Assert.Equal(new uint[] { 0x00059954, 0x00059958 }, zen2.CcdTemperatureRegisters.Take(2));

        Assert.True(ZenSmnRegisterMap.TryGet(0x19, 0x61, out ZenSmnRegisterMap? zen4));
        Assert.Equal(0x00059B08u, zen4!.CcdTemperatureRegisters[0]);

        Assert.True(ZenSmnRegisterMap.TryGet(0x17, 0x08, out ZenSmnRegisterMap? zen1));
        Assert.Empty(zen1!.CcdTemperatureRegisters);
    }

    [Fact]
    public void AFamilyWithoutZenRegistersHasNoMap()
    {
        Assert.False(ZenSmnRegisterMap.TryGet(0x18, 0x00, out ZenSmnRegisterMap? map));
        Assert.Null(map);
    }
}
