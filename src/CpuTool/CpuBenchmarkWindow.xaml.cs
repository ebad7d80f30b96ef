/*
 * Runs a timed CPU benchmark inside a WPF window and turns the measured work into a score. When
 * the window loads, StartBenchmark walks a fixed sequence on the UI thread: an all-core warm-up,
 * three single-thread kernels, a second warm-up, three multi-thread kernels, two SIMD kernels, a
 * cache pointer chase and a memory pass. Each stage runs its workload on the thread pool while a
 * UI loop updates the timer and samples temperature. Workloads add their work units to one counter
 * each and XOR a checksum into a shared field. FinishBenchmark divides each counter by its nominal
 * stage length, normalizes against reference rates, publishes the results as properties and closes
 * the dialog with true; Escape cancels a run and closes it with false.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Numerics;

namespace CpuTool;

public partial class CpuBenchmarkWindow : Window
{
    /// <summary>
    /// True from StartBenchmark until the run finishes, fails or is cancelled with Escape;
    /// Window_KeyDown uses it to choose between cancelling and plain closing.
    /// </summary>
    private bool benchmarkRunning;
    /// <summary>
    /// Set only by Window_KeyDown; StartBenchmark and the stage loops poll it between steps and
    /// stop early when it is true.
    /// </summary>
    private bool benchmarkCancelled;
    /// <summary>
    /// Created fresh for every run in StartBenchmark and cancelled when Escape is pressed during a
    /// run.
    /// </summary>
    private CancellationTokenSource? benchmarkCts;
    /// <summary>
    /// Optional temperature reader supplied by the caller; null turns temperature tracking off and
    /// leaves MaxCpuTempC at 0.
    /// </summary>
    private readonly Func<double>? getCpuTemperature;

    /// <summary>
    /// One work counter per stage, reset at the start of a run and filled with Interlocked adds
    /// from worker threads. Units differ by kernel: bytes hashed for the integer stage, counted
    /// operations for the floating stage and items for the sorting stage.
    /// </summary>
    private long singleIntegerUnits;
    private long singleFloatingUnits;
    private long singleMixedUnits;

    /// <summary>
    /// Multi-core counterparts of the three single-thread counters, each holding the sum over all
    /// workers.
    /// </summary>
    private long multiIntegerUnits;
    private long multiFloatingUnits;
    private long multiMixedUnits;

    /// <summary>
    /// The vector counters count elements processed, cacheAccesses counts pointer-chase steps, and
    /// memoryBytesProcessed counts 8 bytes for each element read and written back.
    /// </summary>
    private long vectorFloatingUnits;
    private long vectorIntegerUnits;
    private long cacheAccesses;
    private long memoryBytesProcessed;

    /// <summary>
    /// XOR of every worker's result, combined through AtomicXor. Because XOR is order-independent,
    /// the final value does not depend on which thread finishes first.
    /// </summary>
    private long benchmarkChecksum;

    /// <summary>
    /// Highest accepted temperature reading in °C during the run; it stays 0 when no reading was
    /// accepted.
    /// </summary>
    public double MaxCpuTempC { get; private set; }

    /// <summary>
    /// Rounded weighted geometric score, clamped by FinishBenchmark to at least 1 and at most
    /// int.MaxValue.
    /// </summary>
    public int FinalScore { get; private set; }

    /// <summary>
    /// Section points: the section's normalized geometric mean times its weight times ScoreScale,
    /// so a machine at the reference rates gets 3000 here.
    /// </summary>
    public double SingleCoreScorePoints { get; private set; }

    /// <summary>
    /// Weight 0.50, so this is 5000 at the reference rates.
    /// </summary>
    public double MultiCoreScorePoints { get; private set; }

    /// <summary>
    /// Weight 0.10, so this is 1000 at the reference rates.
    /// </summary>
    public double VectorScorePoints { get; private set; }

    /// <summary>
    /// Weight 0.10, so this is 1000 at the reference rates.
    /// </summary>
    public double MemoryScorePoints { get; private set; }

    /// <summary>
    /// Throughput figures published after a run; the MBps values divide bytes per second by
    /// 1,048,576, and the rest are raw per-second rates.
    /// </summary>
    public double SingleShaMBps { get; private set; }

    public double SingleScientificOpsPerSecond { get; private set; }

    public double SingleSortingItemsPerSecond { get; private set; }

    public double MultiShaMBps { get; private set; }

    public double MultiScientificOpsPerSecond { get; private set; }

    public double MultiSortingItemsPerSecond { get; private set; }

    public double VectorFpElementsPerSecond { get; private set; }

    public double VectorIntElementsPerSecond { get; private set; }

    public double CacheAccessesPerSecond { get; private set; }

    public double MemoryBandwidthMBps { get; private set; }

    /// <summary>
    /// Warm-up lengths run before the single-core and multi-core groups; they do not count toward
    /// MainBenchmarkSeconds.
    /// </summary>
    private const int InitialWarmupSeconds = 10;
    private const int MultiWarmupSeconds = 10;
    /// <summary>
    /// Must equal the sum of the ten stage lengths below (3+3+3+5+5+5+4+4+4+4 = 40). The timer and
    /// progress bar use it as their end point, and the globalStartSecond sums in StartBenchmark
    /// assume it.
    /// </summary>
    private const int MainBenchmarkSeconds = 40;

    /// <summary>
    /// Each stage length is used twice: as the workload's time limit and as the divisor that turns
    /// its counter into a per-second rate in FinishBenchmark.
    /// </summary>
    private const int SingleIntegerSeconds = 3;
    private const int SingleFloatingSeconds = 3;
    private const int SingleMixedSeconds = 3;

    private const int MultiIntegerSeconds = 5;
    private const int MultiFloatingSeconds = 5;
    private const int MultiMixedSeconds = 5;

    private const int VectorFloatingSeconds = 4;
    private const int VectorIntegerSeconds = 4;

    private const int CacheSeconds = 4;
    private const int MemorySeconds = 4;

    /// <summary>
    /// Reference rates per second; a measured rate equal to its reference normalizes to 1.0.
    /// Example: 750,000,000 bytes hashed in the 3-second stage is 250,000,000 per second, giving
    /// exactly 1.0 for the single integer test.
    /// </summary>
    private const double RefSingleInteger = 250_000_000.0;
    private const double RefSingleFloating = 150_000_000.0;
    private const double RefSingleMixed = 2_000_000.0;

    private const double RefMultiInteger = 2_000_000_000.0;
    private const double RefMultiFloating = 2_000_000_000.0;
    private const double RefMultiMixed = 20_000_000.0;

    private const double RefVectorFloating = 500_000_000.0;
    private const double RefVectorInteger = 500_000_000.0;

    private const double RefCacheAccesses = 20_000_000.0;
    private const double RefMemoryBandwidthMBps = 10_000.0;

    /// <summary>
    /// Multiplier applied to the normalized scores, so a machine at every reference rate scores
    /// 10,000.
    /// </summary>
    private const double ScoreScale = 10_000.0;

    /// <summary>
    /// Stores the optional temperature reader and defers the benchmark to the Loaded event, so a
    /// run starts only once the window has been loaded.
    /// </summary>
    public CpuBenchmarkWindow(Func<double>? getCpuTemperature = null)
    {
        InitializeComponent();

        this.getCpuTemperature = getCpuTemperature;

        Loaded += CpuBenchmarkWindow_Loaded;
    }

    private void CpuBenchmarkWindow_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        StartBenchmark();
    }

    /// <summary>
    /// Reads the temperature through the callback and raises MaxCpuTempC only when the reading is
    /// higher. Exceptions from the callback are swallowed, and readings that are NaN, infinite,
    /// zero or below, or above 150 are ignored, so a failing sensor leaves the maximum unchanged.
    /// </summary>
    private void UpdateMaxCpuTemperature()
    {
        if (getCpuTemperature == null)
            return;

        double temperature;

        try
        {
            temperature = getCpuTemperature();
        }
        catch
        {
            return;
        }

        if (double.IsNaN(temperature) ||
            double.IsInfinity(temperature) ||
            temperature <= 0.0 ||
            temperature > 150.0)
        {
            return;
        }

        if (temperature > MaxCpuTempC)
            MaxCpuTempC = temperature;
    }

    /// <summary>
    /// Lock-free XOR into a shared long. It reads a snapshot, computes the new value and stores it
    /// only if the location still holds the snapshot; when another thread wrote in between,
    /// CompareExchange returns a different value and the loop retries with a fresh read.
    /// </summary>
    private static void AtomicXor(
        ref long location,
        long value)
    {
        long snapshot;
        long updated;

        do
        {
            snapshot = Interlocked.Read(ref location);
            updated = snapshot ^ value;
        }
        while (Interlocked.CompareExchange(
                   ref location,
                   updated,
                   snapshot) != snapshot);
    }

    /// <summary>
    /// Entry point of a run, started from Loaded as async void. Continuations after each await
    /// resume on the UI thread, so the control updates here are made from it. Resetting every
    /// counter and the checksum first makes each run start from zero.
    /// </summary>
    private async void StartBenchmark()
    {
        benchmarkRunning = true;
        benchmarkCancelled = false;

        FinalScore = 0;
        MaxCpuTempC = 0.0;

        singleIntegerUnits = 0;
        singleFloatingUnits = 0;
        singleMixedUnits = 0;

        multiIntegerUnits = 0;
        multiFloatingUnits = 0;
        multiMixedUnits = 0;

        vectorFloatingUnits = 0;
        vectorIntegerUnits = 0;

        cacheAccesses = 0;
        memoryBytesProcessed = 0;

        benchmarkChecksum = 0;

        benchmarkCts =
            new CancellationTokenSource();

        CurrentTestText.Text = "";
        BenchmarkInfoText.Text = "";
        EscText.Text =
            "Press ESC to cancel";

        // Every stage is followed by a cancellation check, so pressing Escape stops the sequence
        // before the next stage and FinishBenchmark is never reached.
        try
        {
            await RunWarmupStage(
                "CPU BENCHMARK WARM-UP",
                "Preparing clocks and cooling",
                InitialWarmupSeconds);

            if (benchmarkCancelled)
                return;

            // The warm-up replaced the progress bar's maximum with its own length, so the main
            // 40-second scale is restored before the first measured stage.
            PrepareMainProgress(0);

            // The fourth argument is the number of main seconds already completed, so the timer
            // carries on from one stage to the next; each later call adds the lengths of all
            // earlier stages.
            await RunBenchmarkStage(
                "SINGLE CORE TEST",
                "Cryptography / SHA-256",
                TimeSpan.FromSeconds(
                    SingleIntegerSeconds),
                0,
                RunSingleIntegerWorkload);

            if (benchmarkCancelled)
                return;

            await RunBenchmarkStage(
                "SINGLE CORE TEST",
                "Scientific Matrix",
                TimeSpan.FromSeconds(
                    SingleFloatingSeconds),
                SingleIntegerSeconds,
                RunSingleFloatingWorkload);

            if (benchmarkCancelled)
                return;

            await RunBenchmarkStage(
                "SINGLE CORE TEST",
                "Data Sorting / Branch",
                TimeSpan.FromSeconds(
                    SingleMixedSeconds),
                SingleIntegerSeconds +
                SingleFloatingSeconds,
                RunSingleMixedWorkload);

            if (benchmarkCancelled)
                return;

            await RunWarmupStage(
                "MULTI CORE WARM-UP",
                "Preparing all-core workload",
                MultiWarmupSeconds);

            if (benchmarkCancelled)
                return;

            // Restores the main scale after the multi-core warm-up at 9 seconds, the combined
            // length of the three single-core stages.
            PrepareMainProgress(
                SingleIntegerSeconds +
                SingleFloatingSeconds +
                SingleMixedSeconds);

            await RunBenchmarkStage(
                "MULTI CORE TEST",
                "Cryptography / SHA-256",
                TimeSpan.FromSeconds(
                    MultiIntegerSeconds),
                SingleIntegerSeconds +
                SingleFloatingSeconds +
                SingleMixedSeconds,
                RunMultiIntegerWorkload);

            if (benchmarkCancelled)
                return;

            // Example: this stage starts at 3 + 3 + 3 + 5 = 14 seconds and shows 14 through 18
            // while it runs.
            await RunBenchmarkStage(
                "MULTI CORE TEST",
                "Scientific Matrix",
                TimeSpan.FromSeconds(
                    MultiFloatingSeconds),
                SingleIntegerSeconds +
                SingleFloatingSeconds +
                SingleMixedSeconds +
                MultiIntegerSeconds,
                RunMultiFloatingWorkload);

            if (benchmarkCancelled)
                return;

            await RunBenchmarkStage(
                "MULTI CORE TEST",
                "Data Sorting / Branch",
                TimeSpan.FromSeconds(
                    MultiMixedSeconds),
                SingleIntegerSeconds +
                SingleFloatingSeconds +
                SingleMixedSeconds +
                MultiIntegerSeconds +
                MultiFloatingSeconds,
                RunMultiMixedWorkload);

            if (benchmarkCancelled)
                return;

            // The subtitle reports the lane count of Vector<float>, which depends on the
            // hardware's SIMD width, or a fallback label when Vector is not hardware accelerated.
            await RunBenchmarkStage(
                "VECTOR / SIMD TEST",
                System.Numerics.Vector.IsHardwareAccelerated
                    ? $"Floating Point SIMD ({Vector<float>.Count} lanes)"
                    : "Floating Point Vector Fallback",
                TimeSpan.FromSeconds(
                    VectorFloatingSeconds),
                SingleIntegerSeconds +
                SingleFloatingSeconds +
                SingleMixedSeconds +
                MultiIntegerSeconds +
                MultiFloatingSeconds +
                MultiMixedSeconds,
                RunVectorFloatingWorkload);

            if (benchmarkCancelled)
                return;

            await RunBenchmarkStage(
                "VECTOR / SIMD TEST",
                System.Numerics.Vector.IsHardwareAccelerated
                    ? $"Integer SIMD ({Vector<int>.Count} lanes)"
                    : "Integer Vector Fallback",
                TimeSpan.FromSeconds(
                    VectorIntegerSeconds),
                SingleIntegerSeconds +
                SingleFloatingSeconds +
                SingleMixedSeconds +
                MultiIntegerSeconds +
                MultiFloatingSeconds +
                MultiMixedSeconds +
                VectorFloatingSeconds,
                RunVectorIntegerWorkload);

            if (benchmarkCancelled)
                return;

            await RunBenchmarkStage(
                "MEMORY & CACHE TEST",
                "Cache Latency / Pointer Chase",
                TimeSpan.FromSeconds(
                    CacheSeconds),
                SingleIntegerSeconds +
                SingleFloatingSeconds +
                SingleMixedSeconds +
                MultiIntegerSeconds +
                MultiFloatingSeconds +
                MultiMixedSeconds +
                VectorFloatingSeconds +
                VectorIntegerSeconds,
                RunCacheLatencyWorkload);

            if (benchmarkCancelled)
                return;

            await RunBenchmarkStage(
                "MEMORY & CACHE TEST",
                "Memory Bandwidth",
                TimeSpan.FromSeconds(
                    MemorySeconds),
                SingleIntegerSeconds +
                SingleFloatingSeconds +
                SingleMixedSeconds +
                MultiIntegerSeconds +
                MultiFloatingSeconds +
                MultiMixedSeconds +
                VectorFloatingSeconds +
                VectorIntegerSeconds +
                CacheSeconds,
                RunMemoryBandwidthWorkload);

            if (benchmarkCancelled)
                return;

            // The stage loop truncates elapsed seconds and stops before its duration, so the last
            // stage's display ends at 39; these lines put the timer and bar at the full 40 before
            // the results are computed.
            TimerText.Text =
                $"00:{MainBenchmarkSeconds:00} / " +
                $"00:{MainBenchmarkSeconds:00}";

            BenchmarkProgressBar.Value =
                MainBenchmarkSeconds;

            UpdateMaxCpuTemperature();

            FinishBenchmark();
        }
        catch (Exception ex)
        {
            // Any exception from a stage ends the run here. Exceptions thrown inside Parallel.For
            // bodies arrive wrapped in AggregateException, so that is the type name shown.
            // Clearing benchmarkRunning makes the next Escape close the window instead of
            // cancelling.
            benchmarkRunning = false;

            TitleText.Text =
                "CPU BENCHMARK ERROR";
            CurrentTestText.Text =
                ex.GetType().Name;
            TimerText.Text =
                "Error";
            BenchmarkInfoText.Text =
                ex.Message;
            EscText.Text =
                "Press ESC to close";
        }
    }

    /// <summary>
    /// Switches the progress bar and timer back to the main scale and shows completedSeconds as the
    /// current position.
    /// </summary>
    private void PrepareMainProgress(
        int completedSeconds)
    {
        BenchmarkInfoText.Text = "";
        BenchmarkProgressBar.Maximum =
            MainBenchmarkSeconds;
        BenchmarkProgressBar.Value =
            completedSeconds;
        TimerText.Text =
            $"00:{completedSeconds:00} / " +
            $"00:{MainBenchmarkSeconds:00}";
    }

    /// <summary>
    /// Runs a warm-up of the given number of seconds as one-second all-core bursts on the thread
    /// pool, updating the timer before each burst and sampling temperature after it. Cancellation
    /// is checked only at the start of each second, so Escape can take up to about a second to be
    /// noticed here.
    /// </summary>
    private async Task RunWarmupStage(
        string title,
        string subtitle,
        int seconds)
    {
        TitleText.Text = title;
        CurrentTestText.Text = subtitle;
        BenchmarkInfoText.Text =
            "Preparing processor clocks and cooling system.";

        BenchmarkProgressBar.Maximum = seconds;
        BenchmarkProgressBar.Value = 0;

        for (int second = 1;
             second <= seconds;
             second++)
        {
            if (benchmarkCancelled)
                return;

            // The label shows the second about to run, so the first burst displays 00:01 / 00:10.
            TimerText.Text =
                $"00:{second:00} / " +
                $"00:{seconds:00}";

            BenchmarkProgressBar.Value =
                second;

            await Task.Run(() =>
            {
                RunAllCoreWarmupWorkload(
                    TimeSpan.FromSeconds(1));
            });

            UpdateMaxCpuTemperature();
            // The short delay lets the dispatcher handle input and rendering between bursts.
            await Task.Delay(1);
        }

        BenchmarkInfoText.Text = "";
    }

    /// <summary>
    /// Runs one measured stage. The workload starts on the thread pool with its own cancellation
    /// source, while this method loops on the UI thread every 100 ms to update the timer and
    /// temperature until the duration has passed. The workload's stopwatch starts slightly after
    /// this method's, so it usually ends by itself; cancelling stageCts stops any work still
    /// running when stage time is up.
    /// </summary>
    private async Task RunBenchmarkStage(
        string mainTestName,
        string subTestName,
        TimeSpan duration,
        int globalStartSecond,
        Action<TimeSpan, CancellationToken>
            workload)
    {
        TitleText.Text =
            mainTestName;
        CurrentTestText.Text =
            subTestName;
        BenchmarkInfoText.Text =
            "";

        // Disposed when the method returns, after the workload has been awaited on either path.
        using var stageCts =
            new CancellationTokenSource();

        // Task.Run keeps the workload off the UI thread; the lambda captures stageCts, which stays
        // alive until the awaits below complete.
        Task workloadTask =
            Task.Run(() =>
            {
                workload(
                    duration,
                    stageCts.Token);
            });

        var stopwatch =
            Stopwatch.StartNew();

        while (
            stopwatch.Elapsed < duration)
        {
            // On Escape the workload is cancelled and awaited, so no worker keeps running after
            // the stage returns; every exception from it is discarded on this path.
            if (benchmarkCancelled)
            {
                stageCts.Cancel();

                try
                {
                    await workloadTask;
                }
                catch
                {
                }

                return;
            }

            UpdateMaxCpuTemperature();

            // Example: with globalStartSecond 9 and 2.7 seconds elapsed, the cast truncates to 2
            // and the display shows 00:11 / 00:40; Math.Min keeps it from passing 40.
            int visibleSecond =
                globalStartSecond +
                (int)stopwatch.Elapsed
                    .TotalSeconds;

            visibleSecond =
                Math.Min(
                    MainBenchmarkSeconds,
                    visibleSecond);

            TimerText.Text =
                $"00:{visibleSecond:00} / " +
                $"00:{MainBenchmarkSeconds:00}";

            BenchmarkProgressBar.Maximum =
                MainBenchmarkSeconds;

            BenchmarkProgressBar.Value =
                visibleSecond;

            // Control returns to the dispatcher for 100 ms between updates, so the window stays
            // responsive while workers run.
            await Task.Delay(100);
        }

        // Only OperationCanceledException is absorbed on this path, which Parallel.For raises when
        // its token is cancelled before every iteration has started; any other failure propagates
        // to the error handler in StartBenchmark.
        stageCts.Cancel();

        try
        {
            await workloadTask;
        }
        catch (OperationCanceledException)
        {
        }

        UpdateMaxCpuTemperature();
    }

    /// <summary>
    /// Keeps every logical processor busy for about the given duration with a scalar integer and
    /// floating loop, one Parallel.For iteration per processor; Math.Max guards against a processor
    /// count below 1.
    /// </summary>
    private void RunAllCoreWarmupWorkload(
        TimeSpan duration)
    {
        int cores =
            Math.Max(
                1,
                Environment.ProcessorCount);

        Parallel.For(
            0,
            cores,
            new ParallelOptions
            {
                MaxDegreeOfParallelism =
                    cores
            },
            worker =>
            {
                unchecked
                {
                    // Starting state derived from the worker index, so each worker follows a
                    // different sequence.
                    uint x =
                        (uint)
                        (unchecked(
                            (int)0x9E3779B9) +
                         worker *
                         unchecked(
                             747796405));

                    double value =
                        1.0 +
                        worker * 0.001;

                    var stopwatch =
                        Stopwatch.StartNew();

                    while (
                        stopwatch.Elapsed <
                        duration)
                    {
                        // The clock is checked only once per 4096 iterations, keeping Stopwatch
                        // calls out of the inner loop.
                        for (int i = 0;
                             i < 4096;
                             i++)
                        {
                            // A xorshift step followed by a linear congruential step, all in
                            // wrapping uint arithmetic.
                            x ^= x << 13;
                            x ^= x >> 17;
                            x ^= x << 5;
                            x = x *
                                1664525u +
                                1013904223u;

                            // The low 16 bits of x scaled into [0, 1).
                            double randomValue =
                                (x % 65536u) /
                                65536.0;

                            value =
                                value *
                                1.0000001192092896 +
                                randomValue *
                                0.00003125;

                            // Taken roughly once in 32 iterations, when the low five bits of x are
                            // all zero.
                            if ((x & 31u) == 0)
                            {
                                value +=
                                    Math.Sqrt(
                                        Math.Abs(value) +
                                        1.0) *
                                    0.000001;
                            }

                            // value is multiplied by a factor slightly above 1 on each step;
                            // dividing by 1000 whenever it leaves ±1000 keeps it finite.
                            if (value > 1000.0 ||
                                value < -1000.0)
                            {
                                value *= 0.001;
                            }
                        }
                    }

                    // The final state is folded into the shared checksum, which makes the loop's
                    // results part of the run's output.
                    long localChecksum =
                        x ^
                        BitConverter
                            .DoubleToInt64Bits(
                                value);

                    AtomicXor(
                        ref benchmarkChecksum,
                        localChecksum);
                }
            });
    }

    /// <summary>
    /// SHA-256 throughput kernel. It fills a 256 KiB buffer from a seeded xorshift generator, then
    /// hashes the whole buffer repeatedly until the duration passes or the token is cancelled.
    /// After each hash the 32 digest bytes are XORed into scattered buffer positions, so every hash
    /// input differs from the one before. It returns bytes hashed and outputs the last digest
    /// folded into a long.
    /// </summary>
    private static long ExecuteIntegerKernel(
        TimeSpan duration,
        CancellationToken token,
        int workerSeed,
        out long checksum)
    {
        const int bufferSize = 262_144;
        const int hashBatch = 4;

        byte[] buffer =
            new byte[bufferSize];

        byte[] hash =
            new byte[32];

        unchecked
        {
            uint seed =
                (uint)
                (unchecked(-1556008596) +
                 workerSeed *
                 unchecked(747796405));

            // The seed makes each worker's buffer contents different.
            for (int i = 0;
                 i < buffer.Length;
                 i++)
            {
                seed ^= seed << 13;
                seed ^= seed >> 17;
                seed ^= seed << 5;
                buffer[i] = (byte)seed;
            }
        }

        long bytesHashed = 0;

        using var sha256 =
            SHA256.Create();

        var stopwatch =
            Stopwatch.StartNew();

        // Time and token are checked only after each batch of four hashes, one mebibyte of input
        // in total.
        while (
            stopwatch.Elapsed <
            duration &&
            !token.IsCancellationRequested)
        {
            for (int batch = 0;
                 batch < hashBatch;
                 batch++)
            {
                // A failed or short hash throws; from RunParallelKernel this reaches
                // StartBenchmark wrapped in AggregateException.
                if (!sha256.TryComputeHash(
                        buffer,
                        hash,
                        out var bytesWritten) ||
                    bytesWritten != hash.Length)
                {
                    throw new InvalidOperationException(
                        "SHA-256 benchmark failed.");
                }

                for (int i = 0;
                     i < hash.Length;
                     i++)
                {
                    // Example: i = 1, batch = 2, workerSeed = 0 gives 7919 + 209458 = 217377,
                    // already below 262144. The largest terms, 31 × 7919 and 3 × 104729, keep the
                    // sum far from int overflow for small worker seeds.
                    int index =
                        (i * 7919 +
                         batch * 104729 +
                         workerSeed * 17) %
                        buffer.Length;

                    buffer[index] ^= hash[i];
                }

                bytesHashed += buffer.Length;
            }
        }

        // Folds the four 8-byte words of the last digest into one value.
        checksum =
            BitConverter.ToInt64(hash, 0) ^
            BitConverter.ToInt64(hash, 8) ^
            BitConverter.ToInt64(hash, 16) ^
            BitConverter.ToInt64(hash, 24);

        return bytesHashed;
    }

    /// <summary>
    /// Floating-point kernel that repeatedly multiplies two 32 × 32 matrices stored row-major in
    /// 1024-element arrays until the duration passes or the token is cancelled. It returns the
    /// number of counted operations and outputs the bits of an accumulator built from one sampled
    /// element per product.
    /// </summary>
    private static long ExecuteFloatingKernel(
        TimeSpan duration,
        CancellationToken token,
        int workerSeed,
        out long checksum)
    {
        const int size = 1024;
        const int matrixDimension = 32;
        const int outputUnrolledLanes = 4;
        const int operationsPerBlock = 256;

        double[] left = new double[size];
        double[] right = new double[size];
        double[] result = new double[size];

        unchecked
        {
            uint seed =
                (uint)
                (19088743 +
                 workerSeed *
                 unchecked(-1640531535));

            // Linear congruential fill keeps every entry in [0.001, 1.001).
            for (int i = 0;
                 i < size;
                 i++)
            {
                seed = seed *
                       1664525u +
                       1013904223u;

                left[i] =
                    0.001 +
                    (seed % 65536u) /
                    65536.0;

                seed = seed *
                       1664525u +
                       1013904223u;

                right[i] =
                    0.001 +
                    (seed % 65536u) /
                    65536.0;
            }
        }

        long operations = 0;
        double accumulator = 0.0;

        var stopwatch =
            Stopwatch.StartNew();

        while (
            stopwatch.Elapsed <
            duration &&
            !token.IsCancellationRequested)
        {
            for (int row = 0;
                 row < matrixDimension;
                 row++)
            {
                int rowBase =
                    row * matrixDimension;

                // The column loop steps by four and computes four output cells at once, which
                // requires matrixDimension to be a multiple of 4.
                for (int column = 0;
                     column < matrixDimension;
                     column += outputUnrolledLanes)
                {
                    double sum0 = 0.0;
                    double sum1 = 0.0;
                    double sum2 = 0.0;
                    double sum3 = 0.0;

                    for (int input = 0;
                         input < matrixDimension;
                         input++)
                    {
                        double leftValue =
                            left[rowBase + input];

                        int rightBase =
                            input * matrixDimension +
                            column;

                        sum0 += leftValue * right[rightBase];
                        sum1 += leftValue * right[rightBase + 1];
                        sum2 += leftValue * right[rightBase + 2];
                        sum3 += leftValue * right[rightBase + 3];
                    }

                    result[rowBase + column] = sum0;
                    result[rowBase + column + 1] = sum1;
                    result[rowBase + column + 2] = sum2;
                    result[rowBase + column + 3] = sum3;

                    // Each block is 4 outputs × 32 inputs × a multiply and an add = 256; a full
                    // product is 32 rows × 8 blocks × 256 = 65,536 operations.
                    operations +=
                        operationsPerBlock;
                }
            }

            // Masking with 1023 keeps the index inside the 1024-element array even when the int
            // cast of operations wraps negative.
            accumulator +=
                result[
                    (workerSeed * 131 +
                     (int)operations) &
                    1023];

            // Rotates the buffers: the next product multiplies the old right by the result just
            // computed, and the old left becomes the output buffer.
            double[] swap = left;
            left = right;
            right = result;
            result = swap;
        }

        checksum =
            BitConverter
                .DoubleToInt64Bits(
                    accumulator);

        return operations;
    }

    /// <summary>
    /// Sorting kernel used by the multi-core stage. Each pass regenerates 4096 pseudo-random ints,
    /// sorts them with Array.Sort and walks every 32nd element to build a signature. It returns the
    /// number of items processed, 4096 per pass.
    /// </summary>
    private static long ExecuteMixedKernel(
        TimeSpan duration,
        CancellationToken token,
        int workerSeed,
        out long checksum)
    {
        const int itemCount = 4096;
        int[] values = new int[itemCount];

        unchecked
        {
            uint seed =
                (uint)
                (-1073623027 +
                 workerSeed *
                 unchecked(747796405));

            long localProcessed = 0;
            long localSignature = 0;

            var stopwatch =
                Stopwatch.StartNew();

            while (
                stopwatch.Elapsed <
                duration &&
                !token.IsCancellationRequested)
            {
                for (int i = 0;
                     i < values.Length;
                     i++)
                {
                    seed ^= seed << 13;
                    seed ^= seed >> 17;
                    seed ^= seed << 5;
                    seed += 2654435769u;

                    // Each value mixes the generator state with the index through wrapping
                    // multiplication, so the array is unordered before the sort.
                    values[i] =
                        unchecked((int)seed) ^
                        unchecked(i *
                            (int)2654435761);
                }

                Array.Sort(values);

                int previous =
                    values[0];

                // Starting at index 1 with a step of 32 samples 128 of the 4096 sorted values.
                for (int i = 1;
                     i < values.Length;
                     i += 32)
                {
                    int current = values[i];

                    if (current < previous)
                        localSignature ^=
                            unchecked(
                                0x5A5A5A5A);

                    localSignature +=
                        current;

                    previous = current;
                }

                localProcessed +=
                    values.Length;
            }

            // seed is a uint and widens to long before the XOR.
            checksum =
                localSignature ^
                seed;

            return localProcessed;
        }
    }

    /// <summary>
    /// Single-thread floating kernel. Four independent fused multiply-add chains read left in order
    /// and right at fixed offsets, and each group of four results mixes in a square root and a
    /// logarithm. Each pass covers all 65,536 elements, after which the three arrays rotate as in
    /// ExecuteFloatingKernel.
    /// </summary>
    private static long
        ExecuteSingleScientificKernel(
            TimeSpan duration,
            CancellationToken token,
            int workerSeed,
            out long checksum)
    {
        // Must stay a power of two: every index is wrapped with & (arraySize - 1), so i + 16381
        // near the end of the array lands back near its start.
        const int arraySize = 65_536;

        double[] left =
            new double[arraySize];

        double[] right =
            new double[arraySize];

        double[] result =
            new double[arraySize];

        unchecked
        {
            uint seed =
                (uint)
                (19088743 +
                 workerSeed *
                 unchecked(-1640531535));

            for (int i = 0;
                 i < arraySize;
                 i++)
            {
                seed = seed *
                       1664525u +
                       1013904223u;

                // left entries start in [0.25, 1.25) and right entries in [0.5, 1.5).
                left[i] =
                    0.25 +
                    (seed % 65536u) /
                    65536.0;

                seed = seed *
                       1664525u +
                       1013904223u;

                right[i] =
                    0.5 +
                    (seed % 65536u) /
                    65536.0;
            }
        }

        long operations = 0;

        double sum0 = 0.125;
        double sum1 = 0.25;
        double sum2 = 0.375;
        double sum3 = 0.5;

        var stopwatch =
            Stopwatch.StartNew();

        while (
            stopwatch.Elapsed <
            duration &&
            !token.IsCancellationRequested)
        {
            for (int i = 0;
                 i < arraySize;
                 i += 4)
            {
                double l0 = left[i];
                double l1 = left[i + 1];
                double l2 = left[i + 2];
                double l3 = left[i + 3];

                double r0 =
                    right[(i + 997) &
                          (arraySize - 1)];

                double r1 =
                    right[(i + 4099) &
                          (arraySize - 1)];

                double r2 =
                    right[(i + 8191) &
                          (arraySize - 1)];

                double r3 =
                    right[(i + 16381) &
                          (arraySize - 1)];

                // Four separate accumulators remove the dependency between consecutive
                // multiply-adds.
                sum0 = Math.FusedMultiplyAdd(l0, r0, sum0);
                sum1 = Math.FusedMultiplyAdd(l1, r1, sum1);
                sum2 = Math.FusedMultiplyAdd(l2, r2, sum2);
                sum3 = Math.FusedMultiplyAdd(l3, r3, sum3);

                double mixed =
                    Math.Sqrt(
                        Math.Abs(sum0) + 1.0) +
                    Math.Log(
                        Math.Abs(sum1) +
                        1.000001);

                result[i] =
                    sum0 * 0.0000001 +
                    mixed;

                result[i + 1] =
                    sum1 * 0.0000001 +
                    sum2;

                result[i + 2] =
                    sum2 * 0.0000001 +
                    sum3;

                result[i + 3] =
                    sum3 * 0.0000001 +
                    mixed * 0.5;

                // Runs when i is a multiple of 1024, 64 times per pass; shrinking each sum by 1e-6
                // and adding a stored element keeps the accumulators close to the arrays' value
                // range.
                if ((i & 1023) == 0)
                {
                    sum0 =
                        sum0 * 0.000001 +
                        result[(i + 127) &
                               (arraySize - 1)];

                    sum1 =
                        sum1 * 0.000001 +
                        result[(i + 1021) &
                               (arraySize - 1)];

                    sum2 =
                        sum2 * 0.000001 +
                        left[(i + 4093) &
                             (arraySize - 1)];

                    sum3 =
                        sum3 * 0.000001 +
                        right[(i + 8191) &
                              (arraySize - 1)];
                }

                // Each step of four elements counts as 20 operations, 327,680 per full pass.
                operations += 20;
            }

            double[] swap = left;
            left = right;
            right = result;
            result = swap;
        }

        // A weighted sum of the accumulators plus 16 samples from left and right, every 4096th
        // element, becomes the checksum.
        double finalSignature =
            sum0 +
            sum1 * 3.0 +
            sum2 * 5.0 +
            sum3 * 7.0;

        for (int i = 0;
             i < arraySize;
             i += 4096)
        {
            finalSignature +=
                left[i] * 0.25 +
                right[i] * 0.125;
        }

        checksum =
            BitConverter
                .DoubleToInt64Bits(
                    finalSignature);

        return operations;
    }

    /// <summary>
    /// Branch-heavy single-thread kernel. Each pass regenerates 65,536 values, picks one of two
    /// mixing formulas per value, reads a data-dependent entry of source, then sorts a derived copy
    /// and walks every 16th sorted element through a three-way branch. source keeps its contents
    /// across passes, so each pass depends on the one before. It returns items processed, 65,536
    /// per pass.
    /// </summary>
    private static long
        ExecuteSingleBranchKernel(
            TimeSpan duration,
            CancellationToken token,
            int workerSeed,
            out long checksum)
    {
        const int dataSize = 65_536;

        int[] source =
            new int[dataSize];

        int[] sorted =
            new int[dataSize];

        unchecked
        {
            uint seed =
                (uint)
                (-1073623027 +
                 workerSeed *
                 unchecked(747796405));

            long processed = 0;
            long signature = 0;

            var stopwatch =
                Stopwatch.StartNew();

            while (
                stopwatch.Elapsed <
                duration &&
                !token.IsCancellationRequested)
            {
                for (int i = 0;
                     i < dataSize;
                     i++)
                {
                    seed ^= seed << 13;
                    seed ^= seed >> 17;
                    seed ^= seed << 5;

                    int value =
                        unchecked((int)seed) +
                        i * unchecked((int)0x9E3779B9);

                    // The mask keeps bits 0, 8 and 16. Bits 0 and 8 together are at most 0x101,
                    // below 0x8080, while bit 16 alone is 0x10000, above it, so the first formula
                    // is used exactly when bit 16 of value is clear: 0x00010000 takes the second
                    // formula and 0x00000101 the first.
                    if ((value & 0x00010101) <
                        0x00008080)
                    {
                        value =
                            (value * 33) ^
                            (int)
                            RotateLeft(
                                (uint)value,
                                7);
                    }
                    else
                    {
                        value =
                            value * 17 +
                            (int)
                            RotateLeft(
                                (uint)value,
                                13);
                    }

                    // i * 40503 can wrap negative in this unchecked block, but the & (dataSize -
                    // 1) mask still yields an index from 0 to 65535. Indexes at or after i read
                    // what the previous pass stored, which is zero on the first pass.
                    int lookup =
                        source[
                            (i * 40503 +
                             (value & 1023)) &
                            (dataSize - 1)];

                    source[i] =
                        value ^
                        lookup ^
                        i * 31;

                    sorted[i] =
                        source[i] +
                        (int)
                        RotateLeft(
                            (uint)source[i],
                            11);
                }

                // Sorting happens after every pass, so the per-pass cost includes a full sort of
                // 65,536 ints.
                Array.Sort(sorted);

                int previous = sorted[0];

                // Starting at 1 with a step of 16 samples 4096 of the sorted values.
                for (int i = 1;
                     i < dataSize;
                     i += 16)
                {
                    int current = sorted[i];

                    if (current < previous)
                    {
                        signature ^=
                            unchecked(
                                0x5A5A5A5A);
                    }
                    else if ((current & 7) == 0)
                    {
                        signature +=
                            RotateLeft(
                                (uint)current,
                                5);
                    }
                    else
                    {
                        signature ^=
                            (uint)current *
                            2654435761L;
                    }

                    previous = current;
                }

                processed += dataSize;
            }

            checksum =
                signature ^
                seed ^
                processed;

            return processed;
        }
    }

    /// <summary>
    /// Single-thread stages call their kernel with worker seed 0; RunParallelKernel passes worker +
    /// 1, so no multi-core worker repeats the single-core data.
    /// </summary>
    private void RunSingleIntegerWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        long result =
            ExecuteIntegerKernel(
                duration,
                token,
                0,
                out long localChecksum);

        // The counter update and checksum fold are atomic, matching the multi-thread workloads
        // that update the same shared fields.
        Interlocked.Add(
            ref singleIntegerUnits,
            result);

        AtomicXor(
            ref benchmarkChecksum,
            localChecksum);
    }

    private void RunSingleFloatingWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        long result =
            ExecuteSingleScientificKernel(
                duration,
                token,
                0,
                out long localChecksum);

        Interlocked.Add(
            ref singleFloatingUnits,
            result);

        AtomicXor(
            ref benchmarkChecksum,
            localChecksum);
    }

    private void RunSingleMixedWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        long result =
            ExecuteSingleBranchKernel(
                duration,
                token,
                0,
                out long localChecksum);

        Interlocked.Add(
            ref singleMixedUnits,
            result);

        AtomicXor(
            ref benchmarkChecksum,
            localChecksum);
    }

    private void RunMultiIntegerWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        RunParallelKernel(
            duration,
            token,
            ExecuteIntegerKernel,
            ref multiIntegerUnits);
    }

    private void RunMultiFloatingWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        RunParallelKernel(
            duration,
            token,
            ExecuteFloatingKernel,
            ref multiFloatingUnits);
    }

    private void RunMultiMixedWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        RunParallelKernel(
            duration,
            token,
            ExecuteMixedKernel,
            ref multiMixedUnits);
    }

    /// <summary>
    /// Needed because the kernels return a second value through an out parameter, which Func and
    /// Action cannot express; the kernels passed to RunParallelKernel match it as method groups.
    /// </summary>
    private delegate long BenchmarkKernel(
        TimeSpan duration,
        CancellationToken token,
        int workerSeed,
        out long checksum);

    /// <summary>
    /// Runs one copy of kernel per logical processor, each with its own seed, and adds the summed
    /// work to destinationCounter. The sum is gathered in a local because a lambda cannot capture a
    /// ref parameter, and it is added once after Parallel.For returns. Unlike the vector workloads,
    /// no token goes into ParallelOptions, so cancellation reaches only the kernels' own loops.
    /// </summary>
    private void RunParallelKernel(
        TimeSpan duration,
        CancellationToken token,
        BenchmarkKernel kernel,
        ref long destinationCounter)
    {
        int threads =
            Math.Max(
                1,
                Environment.ProcessorCount);

        long total = 0;

        Parallel.For(
            0,
            threads,
            new ParallelOptions
            {
                MaxDegreeOfParallelism =
                    threads
            },
            worker =>
            {
                long result =
                    kernel(
                        duration,
                        token,
                        worker + 1,
                        out long localChecksum);

                Interlocked.Add(
                    ref total,
                    result);

                AtomicXor(
                    ref benchmarkChecksum,
                    localChecksum);
            });

        Interlocked.Add(
            ref destinationCounter,
            total);
    }

    /// <summary>
    /// SIMD floating workload with one Parallel.For iteration per logical processor, each owning
    /// three 16,384-float arrays processed Vector&lt;float&gt;.Count elements at a time. Work is
    /// counted in elements, so every pass adds 16,384 whatever the lane count.
    /// </summary>
    private void RunVectorFloatingWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        int threads =
            Math.Max(
                1,
                Environment.ProcessorCount);

        Parallel.For(
            0,
            threads,
            new ParallelOptions
            {
                MaxDegreeOfParallelism =
                    threads,
                CancellationToken = token
            },
            worker =>
            {
                // 16,384 is a multiple of any power-of-two lane count, so the bound arraySize -
                // lanes covers every element with no leftover tail.
                const int arraySize = 16_384;

                float[] left =
                    new float[arraySize];

                float[] right =
                    new float[arraySize];

                float[] result =
                    new float[arraySize];

                unchecked
                {
                    uint seed =
                        (uint)
                        (305441741 +
                         worker *
                         unchecked(747796405));

                    for (int i = 0;
                         i < arraySize;
                         i++)
                    {
                        seed = seed *
                               1664525u +
                               1013904223u;

                        // left entries start in [0.5, 1.5) and right entries in [0.25, 1.25).
                        left[i] =
                            0.5f +
                            (seed % 65536u) /
                            65536.0f;

                        seed = seed *
                               1664525u +
                               1013904223u;

                        right[i] =
                            0.25f +
                            (seed % 65536u) /
                            65536.0f;
                    }
                }

                // Each constant vector holds the same multiplier or offset in every lane.
                var vecA =
                    new Vector<float>(
                        1.000013f);

                var vecB =
                    new Vector<float>(
                        0.999983f);

                var vecC =
                    new Vector<float>(
                        0.000031f);

                var vecD =
                    new Vector<float>(
                        0.000017f);

                int lanes =
                    Vector<float>.Count;

                long operations = 0;

                var stopwatch =
                    Stopwatch.StartNew();

                while (
                    stopwatch.Elapsed <
                    duration &&
                    !token.IsCancellationRequested)
                {
                    // Example: with 8 lanes the loop runs 2048 steps per pass, adding 8 operations
                    // each time.
                    for (int i = 0;
                         i <=
                         arraySize - lanes;
                         i += lanes)
                    {
                        var a =
                            new Vector<float>(
                                left,
                                i);

                        var b =
                            new Vector<float>(
                                right,
                                i);

                        // c and d are written back to result and left, then right and result swap,
                        // so the next pass reads this pass's c as right and its d as left.
                        var c =
                            a * vecA +
                            b * vecB;

                        var d =
                            b * vecA -
                            a * vecC;

                        c = c * d + a * vecD;
                        d = d * c + b * vecC;

                        c.CopyTo(
                            result,
                            i);

                        d.CopyTo(
                            left,
                            i);

                        operations += lanes;
                    }

                    float[] swap = right;
                    right = result;
                    result = swap;
                }

                // Samples 64 positions, every 256th element, putting left's bits in the low half
                // and right's bits shifted into the high half.
                long checksum = 0;

                int step =
                    Math.Max(
                        1,
                        arraySize / 64);

                for (int i = 0;
                     i < arraySize;
                     i += step)
                {
                    checksum ^=
                        BitConverter
                            .SingleToInt32Bits(
                                left[i]);

                    checksum ^=
                        (long)
                        BitConverter
                            .SingleToInt32Bits(
                                right[i]) << 32;
                }

                Interlocked.Add(
                    ref vectorFloatingUnits,
                    operations);

                AtomicXor(
                    ref benchmarkChecksum,
                    checksum);
            });
    }

    /// <summary>
    /// Integer counterpart of RunVectorFloatingWorkload with the same array sizes, buffer rotation
    /// and checksum sampling, using wrapping Vector&lt;int&gt; multiplies and adds with constant
    /// vectors.
    /// </summary>
    private void RunVectorIntegerWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        int threads =
            Math.Max(
                1,
                Environment.ProcessorCount);

        Parallel.For(
            0,
            threads,
            new ParallelOptions
            {
                MaxDegreeOfParallelism =
                    threads,
                CancellationToken = token
            },
            worker =>
            {
                const int arraySize = 16_384;

                int[] left =
                    new int[arraySize];

                int[] right =
                    new int[arraySize];

                int[] result =
                    new int[arraySize];

                unchecked
                {
                    // Seeding arithmetic wraps in the unchecked block, so large worker indexes
                    // still give a valid int.
                    int seed =
                        324508639 +
                        worker *
                        747796405;

                    for (int i = 0;
                         i < arraySize;
                         i++)
                    {
                        seed =
                            seed * 1664525 +
                            1013904223;

                        left[i] = seed;

                        seed =
                            seed * 1664525 +
                            1013904223;

                        right[i] = seed;
                    }
                }

                var vecMul =
                    new Vector<int>(33);

                var vecXor =
                    new Vector<int>(17);

                var vecAdd =
                    new Vector<int>(
                        unchecked(
                            (int)
                            0x9E3779B9));

                var vecSeed =
                    new Vector<int>(
                        unchecked(
                            1013904223));

                int lanes =
                    Vector<int>.Count;

                long operations = 0;

                var stopwatch =
                    Stopwatch.StartNew();

                while (
                    stopwatch.Elapsed <
                    duration &&
                    !token.IsCancellationRequested)
                {
                    for (int i = 0;
                         i <=
                         arraySize - lanes;
                         i += lanes)
                    {
                        var a =
                            new Vector<int>(
                                left,
                                i);

                        var b =
                            new Vector<int>(
                                right,
                                i);

                        // Within one step d depends on c and the second c and d depend on each
                        // other, so the four lines run in order for every lane.
                        var c =
                            a * vecMul +
                            b +
                            vecAdd;

                        var d =
                            b * vecXor +
                            c +
                            vecSeed;

                        c =
                            c * vecXor +
                            d;

                        d =
                            d * vecMul +
                            c;

                        c.CopyTo(
                            result,
                            i);

                        d.CopyTo(
                            left,
                            i);

                        operations += lanes;
                    }

                    int[] swap = right;
                    right = result;
                    result = swap;
                }

                long checksum = 0;

                int step =
                    Math.Max(
                        1,
                        arraySize / 64);

                for (int i = 0;
                     i < arraySize;
                     i += step)
                {
                    checksum ^= left[i];

                    checksum ^=
                        (long)right[i] << 32;
                }

                Interlocked.Add(
                    ref vectorIntegerUnits,
                    operations);

                AtomicXor(
                    ref benchmarkChecksum,
                    checksum);
            });
    }

    /// <summary>
    /// Single-thread latency test. It builds one cycle through 2^21 indexes, 8 MiB per int array,
    /// in random order and then follows it, so each load address comes from the previous load.
    /// </summary>
    private void RunCacheLatencyWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        const int length = 1 << 21;

        int[] chain =
            new int[length];

        for (int i = 0; i < length; i++)
            chain[i] = i;

        uint seed = 0xC0FFEE11;

        // Fisher–Yates shuffle driven by a linear congruential generator; j falls in 0..i, so
        // every position ends up holding a distinct index.
        for (int i = length - 1;
             i > 0;
             i--)
        {
            seed = seed * 1664525 +
                   1013904223;

            int j =
                (int)(seed %
                      (uint)(i + 1));

            int temp = chain[i];
            chain[i] = chain[j];
            chain[j] = temp;
        }

        int[] next =
            new int[length];

        // Links each index to the one after it in shuffled order and the last back to the first,
        // forming a single cycle. Example with chain = [2, 0, 1]: next[2] = 0, next[0] = 1,
        // next[1] = 2, so starting at 2 the walk is 2, 0, 1, 2.
        for (int i = 0;
             i < length - 1;
             i++)
        {
            next[chain[i]] =
                chain[i + 1];
        }

        next[chain[length - 1]] =
            chain[0];

        // The walk starts at the first shuffled index and each batch continues from wherever the
        // previous one stopped.
        int node = chain[0];
        long accesses = 0;

        var stopwatch =
            Stopwatch.StartNew();

        while (
            stopwatch.Elapsed <
            duration &&
            !token.IsCancellationRequested)
        {
            // 16,384 dependent loads between clock checks keep the stopwatch out of the measured
            // chain.
            for (int i = 0;
                 i < 16_384;
                 i++)
            {
                node =
                    next[node];

                accesses++;
            }
        }

        Interlocked.Add(
            ref cacheAccesses,
            accesses);

        // The last node reached goes into the shared checksum.
        AtomicXor(
            ref benchmarkChecksum,
            node);
    }

    /// <summary>
    /// Multi-thread bandwidth test over a 128 MiB int buffer split into one contiguous region per
    /// logical processor; each worker repeatedly reads, updates and writes back its region until
    /// time runs out or the token is cancelled. Regions do not overlap, so no two workers write the
    /// same element. The buffer is allocated and filled before Parallel.For, inside the stage's
    /// time.
    /// </summary>
    private void RunMemoryBandwidthWorkload(
        TimeSpan duration,
        CancellationToken token)
    {
        int threadCount =
            Math.Max(
                1,
                Environment.ProcessorCount);

        const int length = 1 << 25;

        int[] buffer =
            new int[length];

        for (int i = 0;
             i < buffer.Length;
             i++)
        {
            buffer[i] = i * 31 + 17;
        }

        // Math.Max keeps each region at least one element long.
        int regionSize =
            Math.Max(
                1,
                length / threadCount);

        Parallel.For(
            0,
            threadCount,
            new ParallelOptions
            {
                MaxDegreeOfParallelism =
                    threadCount,
                CancellationToken = token
            },
            worker =>
            {
                int start =
                    worker * regionSize;

                // The last worker also takes the remainder. Example with 6 threads: regionSize =
                // 33,554,432 / 6 = 5,592,405, and the last worker runs from 27,962,025 to
                // 33,554,432, covering 5,592,407 elements.
                int end =
                    worker ==
                    threadCount - 1
                        ? length
                        : Math.Min(
                            length,
                            start +
                            regionSize);

                long localBytes = 0;
                long localChecksum = 0;

                var stopwatch =
                    Stopwatch.StartNew();

                while (
                    stopwatch.Elapsed <
                    duration &&
                    !token.IsCancellationRequested)
                {
                    for (int i = start;
                         i < end;
                         i++)
                    {
                        int value =
                            buffer[i];

                        value += i + worker;

                        buffer[i] = value;

                        localChecksum +=
                            value;

                        // Each element counts 8 bytes: a 4-byte read plus a 4-byte write.
                        localBytes += 8;
                    }
                }

                Interlocked.Add(
                    ref memoryBytesProcessed,
                    localBytes);

                AtomicXor(
                    ref benchmarkChecksum,
                    localChecksum);
            });
    }

    /// <summary>
    /// Rotates bits left; callers pass counts 5, 7, 11 and 13. C# uses only the low five bits of a
    /// uint shift count, so a count of 0 also returns value unchanged.
    /// </summary>
    private static uint RotateLeft(
        uint value,
        int count)
    {
        return
            (value << count) |
            (value >> (32 - count));
    }

    /// <summary>
    /// Geometric mean with each input floored at 1e-6, so a zero rate still yields a small positive
    /// result. Example: GeometricMean(0, 4) = sqrt(0.000001 × 4) = 0.002.
    /// </summary>
    private static double GeometricMean(
        double a,
        double b)
    {
        a = Math.Max(a, 0.000001);
        b = Math.Max(b, 0.000001);

        return Math.Sqrt(a * b);
    }

    /// <summary>
    /// Example: inputs 1, 8 and 1 give the cube root of 8, which is 2.
    /// </summary>
    private static double GeometricMean(
        double a,
        double b,
        double c)
    {
        a = Math.Max(a, 0.000001);
        b = Math.Max(b, 0.000001);
        c = Math.Max(c, 0.000001);

        return Math.Pow(
            a * b * c,
            1.0 / 3.0);
    }

    /// <summary>
    /// Turns the counters into rates by dividing by the nominal stage lengths, normalizes each rate
    /// by its reference, and combines them per section with geometric means. It then publishes
    /// section points and raw rates, computes FinalScore and closes the dialog with true.
    /// </summary>
    private void FinishBenchmark()
    {
        benchmarkRunning = false;

        UpdateMaxCpuTemperature();

        // Rates use the constant stage lengths, not measured time.
        double singleInteger =
            singleIntegerUnits /
            (double)SingleIntegerSeconds;

        double singleFloating =
            singleFloatingUnits /
            (double)SingleFloatingSeconds;

        double singleMixed =
            singleMixedUnits /
            (double)SingleMixedSeconds;

        double multiInteger =
            multiIntegerUnits /
            (double)MultiIntegerSeconds;

        double multiFloating =
            multiFloatingUnits /
            (double)MultiFloatingSeconds;

        double multiMixed =
            multiMixedUnits /
            (double)MultiMixedSeconds;

        double vectorFloating =
            vectorFloatingUnits /
            (double)VectorFloatingSeconds;

        double vectorInteger =
            vectorIntegerUnits /
            (double)VectorIntegerSeconds;

        double cacheAccessRate =
            cacheAccesses /
            (double)CacheSeconds;

        // Bytes per second divided by 1,048,576, so the value is in mebibytes per second.
        double memoryMBps =
            memoryBytesProcessed /
            (double)MemorySeconds /
            (1024.0 * 1024.0);

        double singleIntegerNorm =
            singleInteger /
            RefSingleInteger;

        double singleFloatingNorm =
            singleFloating /
            RefSingleFloating;

        double singleMixedNorm =
            singleMixed /
            RefSingleMixed;

        double multiIntegerNorm =
            multiInteger /
            RefMultiInteger;

        double multiFloatingNorm =
            multiFloating /
            RefMultiFloating;

        double multiMixedNorm =
            multiMixed /
            RefMultiMixed;

        double vectorFloatingNorm =
            vectorFloating /
            RefVectorFloating;

        double vectorIntegerNorm =
            vectorInteger /
            RefVectorInteger;

        double cacheNorm =
            cacheAccessRate /
            RefCacheAccesses;

        double memoryNorm =
            memoryMBps /
            RefMemoryBandwidthMBps;

        // Because sections use geometric means, halving one of three sub-test rates lowers the
        // section by a factor of 2^(1/3), about 0.79, rather than by half.
        double singleCoreNorm =
            GeometricMean(
                singleIntegerNorm,
                singleFloatingNorm,
                singleMixedNorm);

        double multiCoreNorm =
            GeometricMean(
                multiIntegerNorm,
                multiFloatingNorm,
                multiMixedNorm);

        double vectorNorm =
            GeometricMean(
                vectorFloatingNorm,
                vectorIntegerNorm);

        double memoryScoreNorm =
            GeometricMean(
                cacheNorm,
                memoryNorm);

        // Section points use linear weights 0.30, 0.50, 0.10 and 0.10, which add to 1.0; at
        // reference rates they come to 3000, 5000, 1000 and 1000.
        double sectionSingleCore =
            singleCoreNorm *
            0.30 *
            ScoreScale;

        double sectionMultiCore =
            multiCoreNorm *
            0.50 *
            ScoreScale;

        double sectionVector =
            vectorNorm *
            0.10 *
            ScoreScale;

        double sectionMemory =
            memoryScoreNorm *
            0.10 *
            ScoreScale;

        // The floors keep every Math.Pow base below positive.
        double safeSingleCore =
            Math.Max(
                singleCoreNorm,
                0.000001);

        double safeMultiCore =
            Math.Max(
                multiCoreNorm,
                0.000001);

        double safeVector =
            Math.Max(
                vectorNorm,
                0.000001);

        double safeMemory =
            Math.Max(
                memoryScoreNorm,
                0.000001);

        // FinalScore uses different exponents, 0.30, 0.60, 0.05 and 0.05, which also add to 1.0,
        // so norms of 1.0 everywhere give 10,000. Example: doubling only the multi-core norm gives
        // 2^0.6 × 10,000 ≈ 15,157.
        double geometricScore =
            Math.Pow(
                safeSingleCore,
                0.30) *
            Math.Pow(
                safeMultiCore,
                0.60) *
            Math.Pow(
                safeVector,
                0.05) *
            Math.Pow(
                safeMemory,
                0.05) *
            ScoreScale;

        SingleCoreScorePoints =
            sectionSingleCore;

        MultiCoreScorePoints =
            sectionMultiCore;

        VectorScorePoints =
            sectionVector;

        MemoryScorePoints =
            sectionMemory;

        // Bytes hashed per second shown in mebibytes per second: 250,000,000 B/s is about 238.4.
        SingleShaMBps =
            singleInteger /
            (1024.0 * 1024.0);

        SingleScientificOpsPerSecond =
            singleFloating;

        SingleSortingItemsPerSecond =
            singleMixed;

        MultiShaMBps =
            multiInteger /
            (1024.0 * 1024.0);

        MultiScientificOpsPerSecond =
            multiFloating;

        MultiSortingItemsPerSecond =
            multiMixed;

        VectorFpElementsPerSecond =
            vectorFloating;

        VectorIntElementsPerSecond =
            vectorInteger;

        CacheAccessesPerSecond =
            cacheAccessRate;

        MemoryBandwidthMBps =
            memoryMBps;

        // Non-finite or sub-1 results become 1 and values beyond int range are capped, so the cast
        // below never overflows.
        if (double.IsNaN(geometricScore) ||
            double.IsInfinity(geometricScore) ||
            geometricScore < 1.0)
        {
            FinalScore = 1;
        }
        else if (
            geometricScore >
            int.MaxValue)
        {
            FinalScore =
                int.MaxValue;
        }
        else
        {
            FinalScore =
                (int)Math.Round(
                    geometricScore);
        }

        TitleText.Text =
            "CPU BENCHMARK FINISHED";

        CurrentTestText.Text =
            "Opening benchmark results...";

        TimerText.Text =
            "Completed";

        BenchmarkProgressBar.Maximum =
            MainBenchmarkSeconds;

        BenchmarkProgressBar.Value =
            MainBenchmarkSeconds;

        // The temperature line appears only when at least one reading was accepted.
        BenchmarkInfoText.Text =
            MaxCpuTempC > 0.0
                ? $"Max CPU temperature: {MaxCpuTempC:0} °C"
                : "";

        EscText.Text = "";

        // On a window shown with ShowDialog, setting DialogResult closes it and returns the value
        // to the caller, which can then read the result properties.
        DialogResult = true;
    }

    /// <summary>
    /// Escape during a run sets the flags the stage loops poll, cancels benchmarkCts, shows the
    /// cancelled state and sets DialogResult to false; after a finish or an error it just closes
    /// the window. Other keys are ignored.
    /// </summary>
    private void Window_KeyDown(
        object sender,
        KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        if (benchmarkRunning)
        {
            // benchmarkCancelled makes the running stage cancel its workload and StartBenchmark
            // return without calling FinishBenchmark; clearing benchmarkRunning sends a second
            // Escape to the Close branch.
            benchmarkCancelled = true;
            benchmarkRunning = false;

            benchmarkCts?.Cancel();

            TitleText.Text =
                "CPU BENCHMARK CANCELLED";

            CurrentTestText.Text = "";

            TimerText.Text =
                "Cancelled";

            BenchmarkInfoText.Text = "";
            DialogResult = false;
        }
        else
        {
            Close();
        }
    }
}
