/*
 * Exercises the CPU and GPU benchmark score stores against their JSON files in the test profile.
 * The cases are adding, loading in order, clearing, recovering from a damaged or null file, and
 * reading an older GPU record. These tests share files, so the Profile collection keeps them from
 * running alongside the other tests in that collection.
 */
namespace CpuTool.Tests;

[Collection("Profile")]
public class BenchmarkStoreTests
{
    [Fact]
    public void CpuScoresAreAddedLoadedAndCleared()
    {
        // Scores persist from one test to the next, so each test clears the store first.
        CpuBenchmarkStore.Clear();
        var date = new DateTime(2026, 12, 1, 10, 0, 0);

        CpuBenchmarkStore.Add(new CpuBenchmarkResult { Date = date, CpuName = "Test CPU", MaxClockMhz = 4200, MaxTempC = 71.5, Score = 9000 });
        CpuBenchmarkStore.Add(new CpuBenchmarkResult { Date = date.AddHours(1), CpuName = "Test CPU", Score = 9100 });

        var loaded = CpuBenchmarkStore.Load();
        Assert.Equal(new[] { 9000, 9100 }, loaded.Select(r => r.Score));
        Assert.Equal(date, loaded[0].Date);
        Assert.Equal(71.5, loaded[0].MaxTempC);

        CpuBenchmarkStore.Clear();
        Assert.Empty(CpuBenchmarkStore.Load());
    }

    [Fact]
    public void DamagedCpuScoreFileLoadsEmptyAndTheNextAddReplacesIt()
    {
        CpuBenchmarkStore.Clear();
        File.WriteAllText(TestProfile.FindFile("cpu_scores.json"), "{ not json");

        Assert.Empty(CpuBenchmarkStore.Load());

        // The damaged content is gone after this Add, since the following load returns only the
        // new record.
        CpuBenchmarkStore.Add(new CpuBenchmarkResult { CpuName = "After damage", Score = 1 });
        Assert.Equal("After damage", Assert.Single(CpuBenchmarkStore.Load()).CpuName);
    }

    [Fact]
    public void GpuScoresKeepComponentScoresAndOldRecordsFallBackToMaxTemp()
    {
        GpuBenchmarkStore.Clear();

        GpuBenchmarkStore.Add(new GpuBenchmarkResult { GpuName = "New", MaxTempC = 70, MaxCoreTempC = 65, GraphicsScore = 5000, MemoryScore = 3000, Score = 8000 });
        // A record saved before the per-sensor maxima existed has only MaxTempC.
        File.WriteAllText(TestProfile.FindFile("gpu_scores.json"),
            File.ReadAllText(TestProfile.FindFile("gpu_scores.json")).TrimEnd().TrimEnd(']') +
            ", { \"GpuName\": \"Old\", \"MaxTempC\": 80, \"Score\": 7000 } ]");

        var loaded = GpuBenchmarkStore.Load();
        Assert.Equal(2, loaded.Count);
        Assert.True(loaded[0].HasComponentScores);
        Assert.Equal(65, loaded[0].DisplayMaxCoreTempC);
        Assert.False(loaded[1].HasComponentScores);
        // Old has no MaxCoreTempC, so its displayed core maximum falls back to MaxTempC, which is
        // 80.
        Assert.Equal(80, loaded[1].DisplayMaxCoreTempC);

        // A file containing a literal null loads as an empty list and does not throw.
        File.WriteAllText(TestProfile.FindFile("gpu_scores.json"), "null");
        Assert.Empty(GpuBenchmarkStore.Load());
    }
}
