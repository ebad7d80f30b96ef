/*
 * Checks how PciReader handles register addresses, using a fake IPciAccess that records each
 * register it reads and answers every read with 0xAABBCCDD. Byte reads go through the enclosing
 * aligned dword. Unaligned dword reads and unavailable backends never reach the fake.
 */
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace CpuTool.Tests;

public class PciReaderTests
{
    private sealed class FakePciAccess : IPciAccess
    {
        public bool IsAvailable { get; init; } = true;
        public string BackendName => "fake";
        public List<ushort> ReadRegisters { get; } = new();

        public bool TryReadConfigDword(byte bus, byte device, byte function, ushort register, out uint value)
        {
            ReadRegisters.Add(register);
            value = 0xAABBCCDD;
            return true;
        }

        public bool TryWriteConfigDword(byte bus, byte device, byte function, ushort register, uint value) => true;
    }

    [Fact]
    public void AByteComesFromItsAlignedDword()
    {
        var backend = new FakePciAccess();

        // Register 0x0E lies at byte offset 2 of the dword at 0x0C. Shifting 0xAABBCCDD right 16
        // bits and masking to a byte gives 0xBB.
        Assert.True(new PciReader(backend).TryReadByte(0, 0x18, 3, 0x0E, out byte value));
        Assert.Equal(0xBB, value);
        Assert.Equal(new ushort[] { 0x0C }, backend.ReadRegisters);
    }

    [Fact]
    public void AnUnalignedRegisterNeverReachesTheBackend()
    {
        var backend = new FakePciAccess();

        // 0xA6 is not a multiple of 4, so the read fails with the value zeroed.
        Assert.False(new PciReader(backend).TryReadDword(0, 0x18, 3, 0xA6, out uint value));
        Assert.Equal(0u, value);
        Assert.Empty(backend.ReadRegisters);
    }

    [Fact]
    public void AnUnavailableBackendIsNeverAsked()
    {
        var backend = new FakePciAccess { IsAvailable = false };

        Assert.False(new PciReader(backend).TryReadDword(0, 0x18, 3, 0xA4, out _));
        Assert.Empty(backend.ReadRegisters);
    }
}
