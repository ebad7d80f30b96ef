/*
 * Checks that ZenAmdSensorProvider reads Tctl and per-CCD temperatures over SMN from register
 * addresses chosen by CPU model. The fake's reads fail for any address not put in its dictionary.
 */
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using AmdCpuSensorTest.AmdSensors.Providers;

namespace CpuTool.Tests;

public class ZenAmdSensorProviderTests
{
    private sealed class FakeSmnAccess : ISmnAccess
    {
        public Dictionary<uint, uint> Registers { get; } = new();
        public bool IsAvailable => true;
        public string BackendName => "fake SMN";
        public bool TryRead(uint address, out uint value) => Registers.TryGetValue(address, out value);
    }

    /// <summary>
    /// For each model the CCD registers sit 4 bytes apart starting at firstCcd, and the snapshot
    /// holds ccdCount entries.
    /// </summary>
    [Theory]
    [InlineData(0x21, 0x00059954u, 8)]  // Zen 3 desktop
    [InlineData(0x11, 0x00059B00u, 12)] // Family 19h server
    public void TctlAndCcdTemperaturesAreReadFromTheModelsRegisters(int model, uint firstCcd, int ccdCount)
    {
        var smn = new FakeSmnAccess();
        smn.Registers[0x00059800] = 400u << 21;                         // Tctl 50 °C
        smn.Registers[firstCcd] = 0x800 | 2840;                         // 50 °C
        smn.Registers[firstCcd + 4] = 0x7FF;                            // -49.1 °C, no valid bit
        smn.Registers[firstCcd + 4 * (uint)(ccdCount - 1)] = 0x800 | 2880; // 55 °C

        using var provider = new ZenAmdSensorProvider();
        provider.Initialize(new AmdCpuInfo { IsAmd = true, Family = 0x19, Model = model });
        provider.AttachSmnAccess(smn);
        var snapshot = new AmdCpuSensorSnapshot();
        provider.Update(snapshot);

        Assert.Equal(50f, snapshot.TctlTemperatureC);
        // Index 1 holds a reading without the 0x800 valid bit, so it comes back null instead of
        // -49.1 °C, while the list keeps its full length.
        Assert.Equal(ccdCount, snapshot.CcdTemperaturesC.Count);
        Assert.Equal(50f, snapshot.CcdTemperaturesC[0]);
        Assert.Null(snapshot.CcdTemperaturesC[1]);
        Assert.Equal(55f, snapshot.CcdTemperaturesC[ccdCount - 1]);
    }
}
