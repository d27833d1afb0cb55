/*
 * Runs a background loop that waits two seconds at a time on sleep.ForAsync and times each wait
 * with a stopwatch. A wait that takes far longer is treated as a sign that the thread pool could
 * not resume it. Each such event is counted and logged, and its length is kept as a maximum; the
 * loop also samples the pool's thread count. Metric readers take and reset both maxima through the
 * GetAndReset methods, each under its own lock.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Shared.Time;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.ThreadPoolExhaustion
{
    public class ThreadPoolExhaustionMonitor : IDisposable, IOctopusHostedService
    {
        public const int ThreadPoolExhaustionDurationSeconds = 2;
        /// <summary>
        /// A two-second wait counts as exhaustion only when it lasts at least 2 × 15 = 30 seconds.
        /// </summary>
        public const int ThreadPoolExhaustionDurationThresholdMultiplier = 15;
        private readonly ISleep sleep;
        private readonly IStopWatch stopWatch;
        private readonly ILogger logger;
        private readonly CancellationTokenSource cancellationTokenSource = new();
        private Task? workerTask;

        private readonly object maxThreadPoolCountLock = new object();
        private long maxThreadPoolCount;

        private readonly object maximumDetectedThreadPoolExhaustionDurationLock = new object();
        private TimeSpan maximumDetectedThreadPoolExhaustionDuration;

        public ThreadPoolExhaustionMonitor(ISleep sleep, IStopWatch stopWatch, ILogger logger)
        {
            this.sleep = sleep;
            this.stopWatch = stopWatch;
            this.logger = logger;
        }

        public long DetectedThreadPoolExhaustionEvents { get; private set; }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            if (workerTask is not null)
            {
                throw new InvalidOperationException($"{nameof(ThreadPoolExhaustionMonitor)} has already been started.");
            }
            // A second call throws because workerTask is already set. The started loop is not
            // awaited here.
            workerTask = MonitorHealth(cancellationTokenSource.Token);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // The loop's while condition stops it once cancellation has been requested.
            await cancellationTokenSource.CancelAsync();
        }

        public TimeSpan GetAndResetMaximumDetectedThreadPoolExhaustionDuration()
        {
            lock (maximumDetectedThreadPoolExhaustionDurationLock)
            {
                var result = maximumDetectedThreadPoolExhaustionDuration;
                // Resets to zero rather than to a running value, because a duration is only
                // recorded when an event is detected.
                maximumDetectedThreadPoolExhaustionDuration = TimeSpan.Zero;
                return result;
            }
        }

        public long GetAndResetMaxThreadPoolCount()
        {
            var currentThreadPoolCount = ThreadPool.ThreadCount;
            lock (maxThreadPoolCountLock)
            {
                // Includes the current count so every read covers the present moment. With a
                // sampled peak of 40 and 25 threads now, this returns 40 and the next window
                // starts from 25.
                var result = Math.Max(maxThreadPoolCount,
                    currentThreadPoolCount);
                maxThreadPoolCount = currentThreadPoolCount;
                return result;
            }
        }

        private async Task MonitorHealth(CancellationToken cancellationToken)
        {
            // Clears the ambient activity so the long-lived loop is not attached to whatever trace
            // was current when it started.
            Activity.Current = null;

            logger.Information("ThreadPool exhaustion monitoring started");

            // Seeds the tracked peak with the current thread count and discards the result.
            GetAndResetMaxThreadPoolCount();

            var delayTimeSpan = TimeSpan.FromSeconds(ThreadPoolExhaustionDurationSeconds);

            while (!cancellationToken.IsCancellationRequested)
            {
                lock (maxThreadPoolCountLock)
                {
                    maxThreadPoolCount = Math.Max(maxThreadPoolCount, ThreadPool.ThreadCount);
                }
                stopWatch.Restart();
                await sleep.ForAsync(delayTimeSpan, cancellationToken);
                var elapsed = stopWatch.Elapsed;
                // Skipped when a debugger is attached, so time stopped at breakpoints is not
                // counted.
                if (elapsed >= delayTimeSpan * ThreadPoolExhaustionDurationThresholdMultiplier && !Debugger.IsAttached)
                {
                    DetectedThreadPoolExhaustionEvents++;

                    lock(maximumDetectedThreadPoolExhaustionDurationLock)
                    {
                        if (elapsed > maximumDetectedThreadPoolExhaustionDuration)
                        {
                            maximumDetectedThreadPoolExhaustionDuration = elapsed;
                        }
                    }

                    logger.Fatal("ThreadPool exhausted for approximately {Elapsed:000}ms current ThreadPool exhaustion events {Count}", (int) elapsed.TotalMilliseconds, DetectedThreadPoolExhaustionEvents);
                }
            }
        }

        public void Dispose()
        {
            cancellationTokenSource.Cancel();
        }
    }
}
