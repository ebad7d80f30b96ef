/*
 * Loads the CPU by starting one background task per requested thread, each running a
 * floating-point loop until a shared cancellation token fires. Standard workers compute in bursts
 * of about 60 ms with 10 ms sleeps between them. Extreme workers never sleep and only spin and
 * yield briefly every 20 batches. After each batch a worker runs a fixed self-check and tests its
 * own accumulator for NaN or infinity; a failure raises ErrorDetected and stops the whole engine.
 * Start stops any previous run first, so only one set of workers exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CpuTool
{
    public sealed class CpuStressEngine
    {
        /// <summary>
        /// One source is shared by all workers of the current run; it is null whenever no run
        /// exists.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;
        private readonly List<Task> workerTasks = new();

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Raised from the worker thread that found the problem, so handlers run off the UI thread.
        /// </summary>
        public event Action<string>? ErrorDetected;

        public void StartStandard(int threads)
        {
            Start(threads, extreme: false);
        }

        public void StartExtreme(int threads)
        {
            Start(threads, extreme: true);
        }

        private void Start(int threads, bool extreme)
        {
            // Cancels any workers still running, so two runs never overlap.
            Stop();

            // For example, a request for 0 becomes 1, and a request for 64 becomes 8 on an 8-core
            // machine.
            threads = Math.Clamp(threads, 1, Environment.ProcessorCount);

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            workerTasks.Clear();
            IsRunning = true;

            for (int i = 0; i < threads; i++)
            {
                // The token is also passed to Task.Run, so a task cancelled before it starts never
                // enters its worker loop.
                var task = Task.Run(() =>
                {
                    if (extreme)
                        RunExtremeWorker(token);
                    else
                        RunStandardWorker(token);
                }, token);

                workerTasks.Add(task);
            }
        }
        private void RunStandardWorker(CancellationToken token)
        {
            double value = 0;
            var chunkTimer = new Stopwatch();

            while (!token.IsCancellationRequested)
            {
                chunkTimer.Restart();

                // Real CPU compute work: about 60ms per worker burst.
                // This creates measurable CPU load on the target thread
                // instead of only putting it into Sleep()/idle.
                while (chunkTimer.ElapsedMilliseconds < 60 && !token.IsCancellationRequested)
                {
                    for (int i = 1; i < 5000; i++)
                    {
                        value += Math.Sqrt(i) * Math.Sin(i) * Math.Cos(i);
                    }

                    // The accumulator only serves as a sink for the work; resetting it keeps it
                    // bounded so it cannot drift toward infinity.
                    if (value > 1_000_000)
                        value = 1;

                    // The check runs after every 4999-term batch and its own 20000-step loop adds
                    // to the load.
                    if (!ValidateCalculation(out var validationError))
                    {
                        RaiseError(validationError);
                        // This return ends only this worker; RaiseError has already cancelled the
                        // others through the shared token.
                        return;
                    }

                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        RaiseError("Invalid calculation detected on worker thread.");
                        return;
                    }
                }

                // Only a small OS breather between bursts.
                if (!token.IsCancellationRequested)
                {
                    // A 60 ms burst plus a 10 ms sleep keeps each worker busy about 86% of the
                    // time.
                    Thread.Sleep(10);
                }
            }
        }

        private void RunExtremeWorker(CancellationToken token)
        {
            double value = 0;
            int iteration = 0;

            while (!token.IsCancellationRequested)
            {
                for (int i = 1; i < 50000; i++)
                {
                    value += Math.Sqrt(i) * Math.Sin(i) * Math.Cos(i);
                }

                if (value > 10_000_000)
                    value = 1;

                if (!ValidateCalculation(out var validationError))
                {
                    RaiseError(validationError);
                    return;
                }

                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    RaiseError("Invalid calculation detected on worker thread.");
                    return;
                }

                iteration++;

                // Keep the CPU hammered.
                // Only a tiny spin/yield every 20 batches to avoid starving the OS.
                if (iteration % 20 == 0)
                {
                    // This runs on iterations 20, 40, 60 and so on. Yield lets other ready threads
                    // use this core before the loop continues.
                    Thread.SpinWait(10);
                    Thread.Yield();
                }
            }
        }

        /// <summary>
        /// Recomputes four accumulators from the same fixed inputs on every call, so the result
        /// does not depend on worker state. It reports the first non-finite value in the order
        /// sqrt, trig, drift, division, then checksum; error stays empty on success.
        /// </summary>
        private bool ValidateCalculation(out string error)
        {
            error = "";

            double a = 0;
            double b = 0;
            double c = 1.0;
            double d = 0;

            for (int i = 1; i <= 20000; i++)
            {
                // 1. sqrt
                a += Math.Sqrt(i);

                // 2. trigonometry
                b += Math.Sin(i * 0.001) * Math.Cos(i * 0.002);

                // 3. multiplication drift
                c *= 1.0000001;

                // 4. division
                d += 1.0 / (i + 1);
            }

            if (double.IsNaN(a) || double.IsInfinity(a))
            {
                error = "Invalid sqrt result: NaN / Infinity";
                return false;
            }

            if (double.IsNaN(b) || double.IsInfinity(b))
            {
                error = "Invalid trigonometry result: NaN / Infinity";
                return false;
            }

            if (double.IsNaN(c) || double.IsInfinity(c))
            {
                error = "Invalid multiplication drift result: NaN / Infinity";
                return false;
            }

            if (double.IsNaN(d) || double.IsInfinity(d))
            {
                error = "Invalid division result: NaN / Infinity";
                return false;
            }

            // final checksum test
            double checksum = a + b + c + d;

            if (double.IsNaN(checksum) || double.IsInfinity(checksum))
            {
                error = "Invalid checksum: NaN / Infinity";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handlers are notified before Stop, so they still see IsRunning as true.
        /// </summary>
        private void RaiseError(string message)
        {
            ErrorDetected?.Invoke(message);
            Stop();
        }

        /// <summary>
        /// With no active run, this only resets IsRunning. Cancel only requests the stop: workers
        /// notice at their next token check and may run briefly after this returns. Any exception
        /// from Cancel is swallowed so cleanup still completes.
        /// </summary>
        public void Stop()
        {
            if (cancellationTokenSource == null)
            {
                IsRunning = false;
                return;
            }

            try
            {
                cancellationTokenSource.Cancel();
            }
            catch
            {
            }

            // Workers hold their own copy of the token, which keeps reporting cancellation after
            // the source is disposed.
            cancellationTokenSource.Dispose();
            cancellationTokenSource = null;

            workerTasks.Clear();
            IsRunning = false;
        }
    }
}
