/*
 * Tests the Intel legacy sensor engine against a dictionary of registers standing in for hardware.
 * Engine fills the registers read for constants, runs each read inline on the test thread and
 * fixes the TSC rate. Temperatures, clocks and power can then be checked against hand-worked
 * values. A separate test uses the plain constructor and expects Start to fail without the PawnIO
 * driver.
 */
using System.Diagnostics;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using CpuTool.Hardware.IntelLegacy;

namespace CpuTool.Tests;

public class IntelLegacySensorEngineTests
{
    private const uint ThermStatus = 0x19C;
    private const uint PackageEnergy = 0x611;

    /// <summary>Registers by address; an address it does not hold fails to read.</summary>
    private sealed class RegisterFile : Dictionary<uint, ulong>, IMsrAccess
    {
        public bool IsAvailable => true;
        public string BackendName => "registers";

        /// <summary>
        /// A stored value splits into its low 32 bits in eax and its high 32 bits in edx. An absent
        /// address returns false, with both outputs zero.
        /// </summary>
        public bool TryRead(uint msr, out uint eax, out uint edx)
        {
            bool held = TryGetValue(msr, out ulong value);
            eax = (uint)value;
            edx = (uint)(value >> 32);
            return held;
        }
    }

    /// <summary>
    /// One processor of a part with TjMax 100 °C, energy in 1/2^14 J (ESU 14), a nominal ratio of
    /// 36 and a 3600 MHz TSC, i.e. a 100 MHz bus clock.
    /// </summary>
    private static IntelLegacySensorEngine Engine(RegisterFile registers)
    {
        registers[0x1A2] = 100 << 16;
        registers[0x606] = 0xA0E03;
        registers[0xCE] = 36 << 8;

        // RunOnProcessor runs the read immediately on the calling thread and reports success, so
        // no switch to another processor happens.
        var engine = new IntelLegacySensorEngine(1, registers)
        {
            RunOnProcessor = (_, read) =>
            {
                read();
                return true;
            },
            TscFrequencyMHz = () => 3600,
        };

        // Constants are read before any snapshot, and the helper asserts here that the read
        // worked.
        Assert.True(engine.ReadConstants());
        return engine;
    }

    [Fact]
    public void WithoutThePawnIoDriverStartFailsAndNoSnapshotIsPublished()
    {
        using var engine = new IntelLegacySensorEngine(Environment.ProcessorCount);

        Assert.False(engine.Start());
        Assert.False(engine.TryGetLatestSnapshot(out var snapshot));
        Assert.Null(snapshot);
    }

    [Fact]
    public void ACoreReadsTjMaxLessItsReadoutOnlyWhileValidAndRunsAtItsRatioTimesTheBusClock()
    {
        var registers = new RegisterFile
        {
            [ThermStatus] = 0x8000_0000 | (35 << 16),
            [0x1B1] = 30 << 16,
            [0x198] = 45 << 8,
        };
        using var engine = Engine(registers);

        // In the first snapshot the top status bit is set. Clearing it makes the same readout
        // invalid, so the core temperature becomes null. Expected values: core 100 − 35 = 65,
        // package 100 − 30 = 70, and clock 45 × (3600 / 36 = 100 MHz) = 4500.
        var valid = engine.ReadSnapshot();
        registers[ThermStatus] &= 0x7FFF_FFFF;
        var invalid = engine.ReadSnapshot();

        Assert.Equal(new double?[] { 65 }, valid.PhysicalCoreTemperaturesC);
        Assert.Equal(65, valid.CoreMaxTemperatureC);
        Assert.Equal(70, valid.PackageTemperatureC);
        Assert.Equal(4500, valid.MaxCoreClockMHz);
        Assert.Equal(new double?[] { null }, invalid.PhysicalCoreTemperaturesC);
        Assert.Null(invalid.CoreMaxTemperatureC);
    }

    [Fact]
    public void PackagePowerIsTheEnergySinceTheLastPollOverItsTimeAcrossACounterWrap()
    {
        var registers = new RegisterFile { [PackageEnergy] = 0xFFFF_C000 };
        using var engine = Engine(registers);

        // The engine's interval starts between the outer and inner stopwatch starts and ends after
        // innerSeconds is taken. The interval therefore lies between innerSeconds and
        // outerSeconds, which bounds 2 J over it between 2/outer and 2/inner.
        var outer = Stopwatch.StartNew();
        var baseline = engine.ReadSnapshot();
        var inner = Stopwatch.StartNew();
        Thread.Sleep(100);
        // 0x8000 counts of 1/2^14 J past the wrap: 2 J.
        registers[PackageEnergy] = 0x0000_4000;
        double innerSeconds = inner.Elapsed.TotalSeconds;
        var next = engine.ReadSnapshot();
        double outerSeconds = outer.Elapsed.TotalSeconds;

        // The first snapshot has no earlier energy count, so it reports no power.
        Assert.Null(baseline.PackagePowerW);
        Assert.InRange(next.PackagePowerW!.Value, 2 / outerSeconds, 2 / innerSeconds);
    }
}
