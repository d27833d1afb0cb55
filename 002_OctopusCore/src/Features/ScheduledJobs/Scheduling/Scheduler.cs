/*
 * Drives scheduled jobs on one node with two background threads. Start, under a lock, marks
 * unresponsive nodes offline and sends an initial heartbeat, then starts a heartbeat thread and a
 * scheduler thread, waiting for each to signal it has begun before setting IsRunning. The
 * heartbeat thread calls TryHeartbeat at the cluster's sleep interval; the scheduler thread runs
 * the one-per-cluster coordinator, then the every-node coordinator, and sleeps until the earlier
 * of their due times, clamped between MinimumSleep and about 25 days. Stop cancels the shared
 * token, joins both threads and releases the token source.
 */
using System.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Clustering;
using Octopus.Time;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class Scheduler : IScheduler, IDisposable
    {
        /// <summary>
        /// Serializes Start and Stop so the threads and token source are created or torn down by
        /// only one caller at a time.
        /// </summary>
        private readonly object locker = new object();
        private readonly Serilog.ILogger logger;
        private readonly IOctopusClusterService cluster;
        private readonly IClock clock;
        private readonly IOnePerClusterJobCoordinator onePerClusterJobCoordinator;
        private readonly IOnEveryNodeJobCoordinator onEveryNodeJobCoordinator;
        /// <summary>
        /// Created unsignalled, so Start blocks until the heartbeat thread's body has begun.
        /// </summary>
        private readonly AutoResetEvent waitUntilHeartbeatThreadStarted = new AutoResetEvent(false);
        private readonly AutoResetEvent waitUntilSchedulerThreadStarted = new AutoResetEvent(false);
        /// <summary>
        /// Shared by both threads; it is set in Start before either thread is created.
        /// </summary>
        private CancellationToken cancellationToken;
        private CancellationTokenSource? cancellationTokenSource;
        private Thread? heartbeatThread;
        private Thread? schedulerThread;

        public Scheduler(Serilog.ILogger logger, IOctopusClusterService cluster, IClock clock, IOnePerClusterJobCoordinator onePerClusterJobCoordinator, IOnEveryNodeJobCoordinator onEveryNodeJobCoordinator)
        {
            this.logger = logger;
            this.cluster = cluster;
            this.clock = clock;
            this.onePerClusterJobCoordinator = onePerClusterJobCoordinator;
            this.onEveryNodeJobCoordinator = onEveryNodeJobCoordinator;
        }

        public bool IsRunning { get; private set; }

        public void Start()
        {
            using var activity = global::Octopus.Diagnostics.OpenTelemetry.ActivitySources.Startup.StartActivity("Scheduler.Start");
            lock (locker)
            {
                if (IsRunning)
                {
                    return;
                }

                cancellationTokenSource = new CancellationTokenSource();
                cancellationToken = cancellationTokenSource.Token;

                logger.Verbose("Starting the scheduler for node {NodeName}...", cluster.GetCurrentNodeName());

                // Runs synchronously before any thread exists; if it throws, Start exits with
                // IsRunning still false and no thread started.
                Initialize(cancellationToken).AsSync();

                heartbeatThread = new Thread(RunHeartbeatThread) {Name = "Heartbeat", IsBackground = true};
                heartbeatThread.Start();

                waitUntilHeartbeatThreadStarted.WaitOne();

                schedulerThread = new Thread(RunScheduleThread) {Name = "Scheduler", IsBackground = true};
                schedulerThread.Start();

                waitUntilSchedulerThreadStarted.WaitOne();

                IsRunning = true;

                logger.Information("Scheduler started successfully.");
            }
        }

        public async Task Initialize(CancellationToken ct)
        {
            await cluster.SetOtherUnresponsiveNodesOffline(ct);
            await cluster.TryHeartbeat(ct);
        }

        public void Stop()
        {
            lock (locker)
            {
                if (!IsRunning)
                {
                    return;
                }

                logger.Verbose("Stopping the scheduler...");

                // Cancelling wakes both threads from their timed waits and is passed into the
                // heartbeat and coordinator calls.
                cancellationTokenSource?.Cancel();

                // Join waits for each thread's current iteration to finish, so Stop can block for
                // as long as a running job takes to react to cancellation.
                heartbeatThread?.Join();
                schedulerThread?.Join();

                IsRunning = false;

                // Cleanup comes after both joins, so neither thread still uses the token source
                // when it is disposed.
                CleanUpSafely();

                logger.Information("Scheduler stopped successfully");
            }
        }

        public void Dispose()
        {
            try
            {
                Stop();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An error was thrown while disposing the scheduler.");
            }
            finally
            {
                // Runs even when Stop threw; repeated calls are harmless because every step is
                // null-conditional or an assignment of null.
                CleanUpSafely();
            }
        }

        private void CleanUpSafely()
        {
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
            heartbeatThread = null;
            schedulerThread = null;
        }

        public IReadOnlyList<JobDefinition> AllJobs()
        {
            var onePerClusterJobs = onePerClusterJobCoordinator.Jobs.Values;
            var everyMachineJobs = onEveryNodeJobCoordinator.Jobs;
            var allJobs = onePerClusterJobs.Concat(everyMachineJobs);
            return allJobs.ToArray();
        }

        public JobDefinition GetJob(string name)
        {
            // Matches by the concrete type's name with a case-sensitive ordinal comparison, not by
            // the definition's Name; Single throws when no job, or more than one job, matches.
            return AllJobs().Single(metadata => metadata.ConcreteType.Name.Equals(name));
        }

        private void RunHeartbeatThread()
        {
            // A new thread flows the starting thread's execution context, so without this each
            // heartbeat span would nest under the Scheduler.Start activity.
            Activity.Current = null;

            waitUntilHeartbeatThreadStarted.Set();

            while (!cancellationToken.IsCancellationRequested)
            {
                using (var activity = global::Octopus.Diagnostics.OpenTelemetry.ActivitySources.JobScheduler.StartActivity("Heartbeat"))
                {
                    try
                    {
                        // Only a cancellation caused by this scheduler's token is swallowed; any
                        // other OperationCanceledException falls through and is logged as an
                        // error.
                        cluster.TryHeartbeat(cancellationToken).AsSync();
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Swallow deliberate cancellation during shutdown rather than emit a
                        // spurious ERROR log.
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "The heartbeat loop threw an unhandled exception that would have torn down the entire process. This error should be investigated and fixed by the Octopus team. The heartbeat loop will attempt to run again in a moment.");
                    }
                }

                var sleepTime = cluster.GetHeartbeatSleepTime();

                // WaitOne returns true as soon as the token is cancelled during the sleep, ending
                // the loop without waiting out the interval.
                if (cancellationToken.WaitHandle.WaitOne(sleepTime))
                {
                    break;
                }
            }
        }

        private void RunScheduleThread()
        {
            Activity.Current = null;

            waitUntilSchedulerThreadStarted.Set();

            // Starts at DateTimeOffset's default value, so if the first pass is cancelled the
            // computed sleep is negative and gets raised to MinimumSleep.
            var nextWakeUp = default(DateTimeOffset);
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var onJobCoordinatorWakeUp = onePerClusterJobCoordinator.Run(cancellationToken).AsSync();
                    var onNodeCoordinatorWakeUp = onEveryNodeJobCoordinator.Run(cancellationToken).AsSync();

                    // Any OperationCanceledException thrown here is swallowed, leaving nextWakeUp
                    // at its previous value; a value already in the past then yields MinimumSleep.
                    nextWakeUp = new[] {onJobCoordinatorWakeUp, onNodeCoordinatorWakeUp}.Min();
                }
                catch (OperationCanceledException)
                {
                    // Swallow deliberate cancellation during shutdown rather than emit a
                    // spurious ERROR log.
                }
                catch (Exception ex)
                {
                    // After an unexpected error, the loop backs off for one minute.
                    nextWakeUp = clock.GetUtcTime().AddMinutes(1);
                    logger.Error(ex, "The scheduler loop threw an unhandled exception that would have torn down the entire process. This error should be investigated and fixed by the Octopus team. The scheduler loop will attempt to run again in a moment.");
                }

                // Example: with the next wake-up at 10:05:00.0 and the time now 10:04:59.6, the
                // sleep is 0.4 seconds and is raised to one second.
                var sleep = nextWakeUp - clock.GetUtcTime();
                // Guard against scheduling problems causing 100% CPU while we sleep and then wake up immediately
                if (sleep < MinimumSleep)
                {
                    sleep = MinimumSleep;
                }

                // Guard against issues if we wait too long, limiting to about 25 days
                var MaximumSleep = TimeSpan.FromMilliseconds(int.MaxValue);
                // int.MaxValue milliseconds is about 24.8 days, the longest timeout WaitOne
                // accepts; a longer TimeSpan would throw ArgumentOutOfRangeException.
                if (sleep > MaximumSleep)
                {
                    sleep = MaximumSleep;
                }

                // The result is ignored here; the loop condition checks the token.
                cancellationToken.WaitHandle.WaitOne(sleep);
            }
        }

        /// <summary>
        /// Lower bound on each sleep of the scheduler loop, one second by default.
        /// </summary>
        protected TimeSpan MinimumSleep { get; set; } = TimeSpan.FromSeconds(1);
    }
}
