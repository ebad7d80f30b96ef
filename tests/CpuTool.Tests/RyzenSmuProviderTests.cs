/*
 * Checks how RyzenSmuProvider reports its SMU backend. It covers the error text before and after
 * attaching an unavailable backend, and disposal passing on to the attached backend. It also
 * checks that an update reads the PM table only for a table version the provider knows.
 */
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using AmdCpuSensorTest.AmdSensors.Providers;

namespace CpuTool.Tests;

public class RyzenSmuProviderTests
{
    /// <summary>
    /// Reports a table version only when one is set. The table size is fixed at 64 bytes, and each
    /// table read fills the whole buffer and is counted.
    /// </summary>
    private sealed class FakeSmuAccess : ISmuAccess
    {
        public bool IsAvailable { get; init; } = true;
        public string LastError { get; init; } = string.Empty;
        public string? TableVersion { get; init; }
        public int TableReads { get; private set; }
        public bool Disposed { get; private set; }

        public bool TryGetTableVersion(out string tableVersion)
        {
            tableVersion = TableVersion ?? string.Empty;
            return TableVersion != null;
        }

        public bool TryGetTableSize(out int tableSizeBytes)
        {
            tableSizeBytes = 64;
            return true;
        }

        public bool TryReadPmTable(Span<byte> destination, out int bytesRead)
        {
            TableReads++;
            bytesRead = destination.Length;
            return true;
        }

        public void Dispose() => Disposed = true;
    }

    private static readonly AmdCpuInfo Zen = new() { IsAmd = true, Family = 0x1A, Model = 0x24 };

    [Fact]
    public void AnUnavailableBackendLeavesTheProviderUnavailableWithTheBackendsError()
    {
        var provider = new RyzenSmuProvider();
        provider.Initialize(Zen);
        // Until a backend is attached, initialization leaves exactly this one error.
        Assert.Equal("SMU backend is not attached.", Assert.Single(provider.Errors));

        var backend = new FakeSmuAccess { IsAvailable = false, LastError = "driver missing" };
        provider.AttachSmuAccess(backend);

        Assert.False(provider.IsAvailable);
        // The earlier error is replaced rather than added to, and the backend's LastError is
        // appended to the message.
        Assert.Equal("SMU backend unavailable: driver missing", Assert.Single(provider.Errors));

        provider.Dispose();
        // Disposing the provider also disposes the attached backend.
        Assert.True(backend.Disposed);
    }

    /// <summary>
    /// An unknown version still leaves the provider available with no errors, and the update just
    /// skips the table read.
    /// </summary>
    [Theory]
    [InlineData("005D0009", 1)]
    [InlineData("00400005", 0)]
    public void OnlyAKnownTableVersionIsReadEachUpdate(string tableVersion, int tableReads)
    {
        using var provider = new RyzenSmuProvider();
        var backend = new FakeSmuAccess { TableVersion = tableVersion };
        provider.Initialize(Zen);
        provider.AttachSmuAccess(backend);

        var snapshot = new AmdCpuSensorSnapshot();
        provider.Update(snapshot);

        Assert.True(provider.IsAvailable);
        Assert.Empty(provider.Errors);
        Assert.Equal(tableReads, backend.TableReads);
    }
}
