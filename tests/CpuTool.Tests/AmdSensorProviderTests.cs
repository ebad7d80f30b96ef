/*
 * Checks how the AMD sensor providers refuse to run. Each provider is created by reflection and
 * initialised with a hand-made AmdCpuInfo. It must then report itself unavailable with exactly one
 * error. The cases covered are a processor that is not AMD, a family the provider does not read,
 * and a supported family whose driver is absent.
 */
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.Providers;

namespace CpuTool.Tests;

public class AmdSensorProviderTests
{
    /// <summary>
    /// Each provider type needs a public parameterless constructor. IsAvailable and Errors are read
    /// only after Initialize has run.
    /// </summary>
    private static IAmdSensorProvider Initialize(Type providerType, AmdCpuInfo cpuInfo)
    {
        var provider = (IAmdSensorProvider)Activator.CreateInstance(providerType)!;
        provider.Initialize(cpuInfo);
        return provider;
    }

    [Theory]
    [InlineData(typeof(ZenAmdSensorProvider))]
    [InlineData(typeof(RyzenSmuProvider))]
    [InlineData(typeof(Family15hPowerProvider))]
    [InlineData(typeof(LegacyK8SensorProvider))]
    [InlineData(typeof(LegacyK10SensorProvider))]
    [InlineData(typeof(LibreAmdSensorProvider))]
    public void EveryProviderRefusesAProcessorThatIsNotAmd(Type providerType)
    {
        // Family 0x17 is one that several providers accept, so only the vendor check can cause the
        // refusal. Assert.Single also shows that no family check adds a second error.
        using var provider = Initialize(providerType, new AmdCpuInfo { IsAmd = false, Family = 0x17 });

        Assert.False(provider.IsAvailable);
        Assert.Equal("Detected processor is not AMD.", Assert.Single(provider.Errors));
    }

    [Theory]
    [InlineData(typeof(ZenAmdSensorProvider), 0x15, "AMD Family 15h is not supported by Zen provider.")]
    [InlineData(typeof(RyzenSmuProvider), 0x15, "AMD Family 15h is not supported by Ryzen SMU provider.")]
    [InlineData(typeof(Family15hPowerProvider), 0x17, "AMD Family 17h does not use this provider.")]
    [InlineData(typeof(LegacyK8SensorProvider), 0x10, "AMD Family 10h is not Family 0Fh.")]
    [InlineData(typeof(LegacyK10SensorProvider), 0x13, "AMD Family 13h is not supported by K10 provider.")]
    public void EachProviderRefusesTheFamiliesItDoesNotRead(Type providerType, int family, string error)
    {
        using var provider = Initialize(providerType, new AmdCpuInfo { IsAmd = true, Family = family });

        Assert.False(provider.IsAvailable);
        Assert.Equal(error, Assert.Single(provider.Errors));
    }

    [Theory]
    [InlineData(typeof(ZenAmdSensorProvider), 0x19, "Neither MSR, SMN nor RyzenAdj backend is available.")]
    [InlineData(typeof(LegacyK8SensorProvider), 0x0F, "Legacy K8 initialization failed: ")]
    [InlineData(typeof(LegacyK10SensorProvider), 0x12, "Legacy K10 initialization failed: ")]
    [InlineData(typeof(LibreAmdSensorProvider), 0x17, "LibreHardwareMonitor did not expose an AMD CPU hardware device.")]
    public void WithoutItsDriverAProviderStaysUnavailableAndSaysWhy(Type providerType, int family, string error)
    {
        using var provider = Initialize(providerType, new AmdCpuInfo { IsAmd = true, Family = family });

        Assert.False(provider.IsAvailable);
        // Only the start is compared, since the K8 and K10 expectations end at a colon and the
        // text that follows is not fixed by this test.
        Assert.StartsWith(error, Assert.Single(provider.Errors));
    }
}
