/*
 * Checks MsrReader against a fake IMsrAccess that counts its reads. A read joins the fake's two
 * halves into one 64-bit value. When the backend reports itself unavailable it is never asked, and
 * both read overloads fail with zeroed outputs.
 */
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace CpuTool.Tests;

public class MsrReaderTests
{
    private sealed class FakeMsrAccess : IMsrAccess
    {
        public bool IsAvailable { get; init; } = true;
        public string BackendName => "fake";
        public int Reads { get; private set; }

        /// <summary>
        /// Counts each call so a test can show that the reader never reached the backend.
        /// </summary>
        public bool TryRead(uint msr, out uint eax, out uint edx)
        {
            Reads++;
            eax = 0x2;
            edx = 0x1;
            return true;
        }
    }

    [Fact]
    public void AReadJoinsEdxAboveEax()
    {
        var reader = new MsrReader(new FakeMsrAccess());

        Assert.True(reader.TryRead(0xC0010299, out ulong value));
        // edx 0x1 shifted up 32 bits and ORed with eax 0x2 gives 0x0000000100000002.
        Assert.Equal(0x0000000100000002UL, value);
    }

    [Fact]
    public void AnUnavailableBackendIsNeverAsked()
    {
        var backend = new FakeMsrAccess { IsAvailable = false };
        var reader = new MsrReader(backend);

        Assert.False(reader.TryRead(0xC0010299, out ulong value));
        Assert.False(reader.TryRead(0xC0010299, out uint eax, out uint edx));
        Assert.Equal(0UL, value);
        Assert.Equal((0u, 0u), (eax, edx));
        Assert.Equal(0, backend.Reads);
    }
}
