/*
 * Queues server tasks that health-check deployment targets, on a job that reschedules itself about
 * every 30 seconds. Each Trigger first walks every machine policy across all spaces and queues a
 * policy health check when its cron or interval schedule is due. When enabled, it then queues
 * per-space cloud-target health checks, either all in one pass or in capped, staggered batches.
 * Both paths skip spaces whose task queue is stopped, ask the cleaner to prune old checks and
 * report whether the space or policy is Clean, and only then allocate an id and add a new task.
 * When any task was added, the server task queue is pulsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Schedules.Jobs.HealthCheck;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck
{
    /// <summary>
    /// Keeps no state between runs beyond its configuration fields; every run re-reads last queued
    /// times, spaces and policies from their stores and queries.
    /// </summary>
    public class QueueHealthCheckTasksJob : IOnePerClusterJob
    {
        /// <summary>
        /// Added to the current UTC time to schedule the next run. The staggered path also divides
        /// the health check interval by it to count how many runs fit into one interval.
        /// </summary>
        public TimeSpan JobRunInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Supplies the cron expression that decides when a space is due for another cloud-target
        /// check, and the interval over which staggered checks are spread.
        /// </summary>
        public ScheduleWithInterval HealthCheckScheduleInterval = ScheduleWithInterval.Daily();
        /// <summary>
        /// Passed to the cleaner as the number of old health check tasks to keep per space or per
        /// policy before a new one is queued.
        /// </summary>
        public const int TasksToKeep = 50;

        private readonly IDocumentStore<ServerTask, string> taskStore;
        private readonly IDocumentStore<MachinePolicy, string> machinePolicyStore;
        private readonly IReadOnlyDocumentStore<Space, string> spaceStore;
        private readonly IHealthCheckTaskCleaner cleaner;
        private readonly IGetLastQueuedTimesForCloudTargetHealthChecksQuery lastQueuedTimesForCloudTargetsQuery;
        private readonly IGetLastQueuedTimesForMachinePolicyHealthChecksQuery lastQueuedTimesForMachinePolicyQuery;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly INextRunTimeCalculator nextRunTimeCalculator;
        private readonly IClock clock;
        private readonly ILogger logger;
        private readonly CloudTargetHealthCheckFeatureToggle cloudTargetHealthCheckFeatureToggle;
        private readonly UseStaggeredQueueingForCloudTargetHealthChecksFeatureToggle useStaggeredQueueingForCloudTargetHealthChecksFeatureToggle;

        public QueueHealthCheckTasksJob(
            IDocumentStore<ServerTask, string> taskStore,
            IDocumentStore<MachinePolicy, string> machinePolicyStore,
            IReadOnlyDocumentStore<Space, string> spaceStore,
            IHealthCheckTaskCleaner cleaner,
            IGetLastQueuedTimesForCloudTargetHealthChecksQuery lastQueuedTimesForCloudTargetsQuery,
            IGetLastQueuedTimesForMachinePolicyHealthChecksQuery lastQueuedTimesForMachinePolicyQuery,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            INextRunTimeCalculator nextRunTimeCalculator,
            IClock clock,
            ILogger logger,
            CloudTargetHealthCheckFeatureToggle cloudTargetHealthCheckFeatureToggle,
            UseStaggeredQueueingForCloudTargetHealthChecksFeatureToggle useStaggeredQueueingForCloudTargetHealthChecksFeatureToggle)
        {
            this.taskStore = taskStore;
            this.machinePolicyStore = machinePolicyStore;
            this.spaceStore = spaceStore;

            this.cleaner = cleaner;
            this.lastQueuedTimesForCloudTargetsQuery = lastQueuedTimesForCloudTargetsQuery;
            this.lastQueuedTimesForMachinePolicyQuery = lastQueuedTimesForMachinePolicyQuery;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.nextRunTimeCalculator = nextRunTimeCalculator;
            this.clock = clock;
            this.logger = logger;
            this.cloudTargetHealthCheckFeatureToggle = cloudTargetHealthCheckFeatureToggle;
            this.useStaggeredQueueingForCloudTargetHealthChecksFeatureToggle = useStaggeredQueueingForCloudTargetHealthChecksFeatureToggle;
        }

        /// <summary>
        /// The next run is measured from the clock at the moment of asking, so runs are spaced by
        /// JobRunInterval after each call rather than on a fixed grid.
        /// </summary>
        public DateTimeOffset GetNextRunTime()
        {
            return clock.GetUtcTime().Add(JobRunInterval);
        }

        /// <summary>
        /// Machine policies are processed before cloud targets, and both paths run on every trigger
        /// whatever the other returns.
        /// </summary>
        public async Task Trigger(CancellationToken cancellationToken)
        {
            var machinePoliciesTaskCreated = await QueueHealthCheckTasksForMachinePolicies(cancellationToken);
            var cloudTargetTaskCreated = await QueueHealthCheckTasksForCloudTargets(cancellationToken);
            // A single pulse covers both paths, and none is sent when nothing was queued.
            if (machinePoliciesTaskCreated || cloudTargetTaskCreated)
            {
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }
        }

        /// <summary>
        /// Returns false without touching any store when cloud-target checks are disabled; the
        /// staggering toggle only chooses between the two queuing strategies.
        /// </summary>
        public async Task<bool> QueueHealthCheckTasksForCloudTargets(CancellationToken cancellationToken)
        {
            if (!cloudTargetHealthCheckFeatureToggle.IsEnabled)
            {
                logger.Debug("CloudTargetHealthCheckFeatureToggle toggle disabled. Skipping queuing of task.");
                return false;
            }

            if (useStaggeredQueueingForCloudTargetHealthChecksFeatureToggle.IsEnabled)
            {
                return await QueueHealthChecksUsingStaggeredAlgorithm(cancellationToken);
            }

            return await QueueHealthChecksUsingOldAlgorithm(cancellationToken);
        }

        /// <summary>
        /// This is the old algorithm for queueing health checks. It queues a health check for each space in a single iteration.
        /// </summary>
        private async Task<bool> QueueHealthChecksUsingOldAlgorithm(CancellationToken cancellationToken)
        {
            // Becomes true once any space gets a task, so the caller pulses the queue at most once
            // per run.
            var taskCreated = false;
            var lastQueuedTimes = lastQueuedTimesForCloudTargetsQuery.Execute();
            // Spaces are read through a full-table cache, and the whole list is loaded before any
            // space is processed.
            var spaces = await spaceStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            foreach (var space in spaces)
            {
                if (space.TaskQueueStopped)
                {
                    logger.Information("Skipping scheduled task {ScheduledTask} for Space {Space} ({SpaceId}) as the Space task queue is stopped.",
                        nameof(QueueHealthCheckTasksForCloudTargets),
                        space.Name,
                        space.Id);
                    continue;
                }

                // A space with no recorded queue time is always due; otherwise the schedule's next
                // cron occurrence after its last queue time must have passed.
                if (lastQueuedTimes.TryGetValue(space.Id.ToSpaceId(), out var lastQueued) && !ItIsTimeToQueueAnotherTask(lastQueued))
                {
                    logger.Debug("Skipping scheduled task {ScheduledTask} for Space {Space} ({SpaceId}) as the task has been scheduled recently.",
                        nameof(QueueHealthCheckTasksForCloudTargets),
                        space.Name,
                        space.Id);
                    continue;
                }

                // Each space's task is written into that space's partition of the task store.
                var spaceTaskCreated = await CreateHealthCheckForCloudTargets(space, taskStore.ForSpace(space.Id.ToSpaceId()), cancellationToken);
                taskCreated = taskCreated || spaceTaskCreated;
                logger.Debug("Scheduled task {ScheduledTask} for Space {Space} ({SpaceId}) created: {SpaceTaskCreated}",
                    nameof(QueueHealthCheckTasksForCloudTargets),
                    space.Name,
                    space.Id,
                    spaceTaskCreated);
            }

            return taskCreated;
        }

        /// <summary>
        /// This is the new algorithm for queueing health checks, which spreads the health checks out over the job run interval and the health check interval
        /// </summary>
        private async Task<bool> QueueHealthChecksUsingStaggeredAlgorithm(CancellationToken cancellationToken)
        {
            var taskCreated = false;

            // Maps each space id that has a cloud-target check on record to its last queue time.
            var lastQueuedTimesDictionary = lastQueuedTimesForCloudTargetsQuery.Execute();
            // Sorted ascending, so the least recently checked spaces are offered a task first and
            // the last entry holds the newest queue time.
            var lastQueuedTimesSortedList = lastQueuedTimesDictionary
                .Select(pair => (SpaceId: pair.Key, Value: pair.Value))
                .OrderBy(tuple => tuple.Value).ToList();

            var spaces = await spaceStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            // Spaces with no check on record; they are served ahead of every previously checked
            // space.
            var spacesNotInTaskListInit = spaces.Where(x => !lastQueuedTimesDictionary.ContainsKey(x.Id.ToSpaceId())).ToList();

            // With nothing on record, the newest time stays at MinValue. This makes the elapsed
            // time huge, so the rate gate never blocks the first round.
            var mostRecentlyHealthCheckedSpace = DateTimeOffset.MinValue;
            if (lastQueuedTimesSortedList.Count > 0)
            {
                mostRecentlyHealthCheckedSpace = lastQueuedTimesSortedList.LastOrDefault().Value;
            }

            var mostRecentlyQueuedInterval = clock.GetUtcTime() - mostRecentlyHealthCheckedSpace;

            // Caps how many tasks this run may create. The cap is 0 if a check was queued too
            // recently, otherwise roughly the space count divided by the number of runs in one
            // health check interval.
            var maxTasksToQueue = GetMaxNumberOfTasksToQueue(spaces.Count, HealthCheckScheduleInterval.Interval, JobRunInterval, mostRecentlyQueuedInterval);
            logger.Debug("Max tasks to queue: {MaxTasksToQueue} ({SpacesCount} spaces, {HealthCheckInterval} health check interval, {JobRunInterval} job run interval, last health checked {LastQueuedInterval} ago)",
                maxTasksToQueue,
                spaces.Count,
                HealthCheckScheduleInterval.Interval.ToString("g"),
                JobRunInterval.ToString("g"),
                mostRecentlyQueuedInterval.ToString("g"));

            // Returning here means no cleanup and no store writes for any space in this run.
            if (maxTasksToQueue == 0)
            {
                logger.Information("Cannot schedule any tasks, quitting.");
                return taskCreated;
            }

            // If we can't schedule all of the spaces, we need to queue only the required number, and
            // we want to use the spaces not recently queued, before spaces that have been previously queued.
            var tasksQueuedCount = 0;
            if (spacesNotInTaskListInit.Count > 0)
            {
                logger.Debug("Scheduling {ScheduledTask} tasks for Spaces with no previously queued tasks (total {Count})",
                    nameof(QueueHealthCheckTasksForCloudTargets),
                    spacesNotInTaskListInit.Count);
            }

            foreach (var space in spacesNotInTaskListInit)
            {
                // Only tasks actually created count toward the cap. Spaces skipped as stopped, not
                // yet due or not Clean let the loop move on to the next space.
                if (await CreateStaggeredHealthCheck(space)) tasksQueuedCount++;
                if (tasksQueuedCount >= maxTasksToQueue) break;
            }

            // The local function has already updated taskCreated, so this early return still
            // reports whether anything was queued.
            if (tasksQueuedCount >= maxTasksToQueue) return taskCreated;

            logger.Debug("Scheduling {ScheduledTask} tasks for Spaces with previously queued tasks ({Count})",
                nameof(QueueHealthCheckTasksForCloudTargets),
                lastQueuedTimesDictionary.Count);

            foreach (var tuple in lastQueuedTimesSortedList)
            {
                var spaceId = tuple.SpaceId;
                // The cap is checked before each space, so the loop stops as soon as enough tasks
                // exist.
                if (tasksQueuedCount >= maxTasksToQueue)
                {
                    logger.Debug("Stopping scheduling {ScheduledTask} tasks as max queue count has been reached ({MaxTasksToQueue})",
                        nameof(QueueHealthCheckTasksForCloudTargets),
                        maxTasksToQueue);
                    break;
                }

                // Each recorded space id must match exactly one loaded space, because Single
                // throws on zero or several matches.
                var space = spaces.Single(s => s.Id.ToSpaceId() == spaceId);

                if (await CreateStaggeredHealthCheck(space)) tasksQueuedCount++;
            }

            return taskCreated;

            // Shared by both loops. It reads the enclosing last-queued map and cancellation token,
            // and it sets the enclosing taskCreated flag.
            async Task<bool> CreateStaggeredHealthCheck(Space space)
            {
                if (space.TaskQueueStopped)
                {
                    logger.Information("Skipping scheduled task {ScheduledTask} for Space {Space} ({SpaceId}) as the Space task queue is stopped.",
                        nameof(QueueHealthCheckTasksForCloudTargets),
                        space.Name,
                        space.Id);
                    return false;
                }

                // Spaces from the first loop have no entry, so for them only the stopped-queue
                // check and the cleaner can prevent a task.
                if (lastQueuedTimesDictionary.TryGetValue(space.Id.ToSpaceId(), out var lastQueued) && !ItIsTimeToQueueAnotherTask(lastQueued))
                {
                    logger.Debug("Skipping scheduled task {ScheduledTask} for Space {Space} ({SpaceId}) as the task has been scheduled recently.",
                        nameof(QueueHealthCheckTasksForCloudTargets),
                        space.Name,
                        space.Id);
                    return false;
                }

                var spaceTaskCreated = await CreateHealthCheckForCloudTargets(space, taskStore.ForSpace(space.Id.ToSpaceId()), cancellationToken);
                taskCreated = taskCreated || spaceTaskCreated;
                logger.Debug("Scheduled task {ScheduledTask} for Space {Space} ({SpaceId}) created: {SpaceTaskCreated}",
                    nameof(QueueHealthCheckTasksForCloudTargets),
                    space.Name,
                    space.Id,
                    spaceTaskCreated);

                return spaceTaskCreated;
            }
        }

        /// <summary>
        /// Asks the calculator for the schedule's first cron occurrence after the last queue time
        /// and reports whether now has reached it; being exactly on that time counts as due.
        /// </summary>
        private bool ItIsTimeToQueueAnotherTask(DateTimeOffset lastQueued)
        {
            var last = NodaTime.Instant.FromDateTimeOffset(lastQueued);
            var next = nextRunTimeCalculator.GetNextBasedOnUtcCronWithScheduleOffset(HealthCheckScheduleInterval.CronExpression, last);
            var now = NodaTime.Instant.FromDateTimeOffset(clock.GetUtcTime());
            logger.Debug("Checking {MethodName} with last queued {LastRun}, next run {NextRun} at {Now}",
                nameof(ItIsTimeToQueueAnotherTask),
                last,
                next,
                now);
            return now >= next;
        }

        /// <summary>
        /// Worked example with a 24 hour interval and 30 second runs. With 100 spaces, one check is
        /// due about every 14.4 minutes, so if the newest check was 5 minutes ago the result is 0.
        /// Otherwise 2880 runs fit in the interval: Ceiling(100 / 2880) gives 1, and 6000 spaces
        /// give Ceiling(6000 / 2880) = 3.
        /// </summary>
        private int GetMaxNumberOfTasksToQueue(int spacesCount, TimeSpan healthCheckInterval, TimeSpan iterationInterval, TimeSpan mostRecentlyQueuedInterval)
        {
            // Rate gate: the expected spacing between checks is the interval divided by the space
            // count. Nothing is queued until at least that long has passed since the newest queued
            // check.
            if (healthCheckInterval.Divide(spacesCount) > mostRecentlyQueuedInterval) return 0;

            // Floored so a partial run is not counted; the decimal division on the next line keeps
            // its fraction until Ceiling rounds it up.
            var iterationsInHealthCheckInterval = (int)Math.Floor(healthCheckInterval.Divide(iterationInterval));
            var maxTasksToQueue = (int)Math.Ceiling(Convert.ToDecimal(spacesCount) / iterationsInHealthCheckInterval);
            // Keeps the cap at one or more whenever the rate gate has passed.
            if (maxTasksToQueue < 1)
            {
                maxTasksToQueue = 1;
            }

            return maxTasksToQueue;
        }

        private async Task<bool> CreateHealthCheckForCloudTargets(Space space, IDocumentStore<ServerTask, string> serverTaskDocumentStore, CancellationToken cancellationToken)
        {
            // Always delete the old checks even if we can't schedule a new one because we're lucky not to be queueing a new one and end up leaking checks
            var result = await cleaner.DeleteOldHealthChecksForCloudTargetsAndFindWhetherItIsRunningOrRecentlyRan(space.Id.ToSpaceId(), TasksToKeep, cancellationToken);
            // Any result other than Clean leaves the space without a new task this run, though
            // pruning has already happened either way.
            if (result != CleanupResult.Clean)
            {
                logger.Debug("DeleteOldHealthChecksForCloudTargetsAndFindWhetherItIsRunningOrRecentlyRan for Space {Space} ({SpaceId}) is not \"Clean\".",
                    space.Name,
                    space.Id);
                return false;
            }

            var queueTime = clock.GetUtcTime();
            // A fresh id is allocated from the space's task store before the task is built with
            // the current queue time and added.
            var task = ServerTask.QueueHealthCheckForCloudTargets(
                (await serverTaskDocumentStore.AllocateId(cancellationToken)).ToServerTaskId(),
                space.Id.ToSpaceId(),
                queueTime);

            await serverTaskDocumentStore.Add(task, cancellationToken);

            return true;
        }

        /// <summary>
        /// Unlike the cloud-target path, this path also skips private spaces and applies no per-run
        /// cap.
        /// </summary>
        public async Task<bool> QueueHealthCheckTasksForMachinePolicies(CancellationToken cancellationToken)
        {
            var taskCreated = false;

            // Policies are read from every space partition in one query, so each one carries the
            // SpaceId used to find its space and task partition.
            var machinePolicies = await machinePolicyStore
                .ForAllSpacePartitions()
                .AsReadOnly()
                .Query()
                .ToListAsync(cancellationToken);

            var lastQueuedTimes = lastQueuedTimesForMachinePolicyQuery.GetLastQueuedTimes();

            // Keyed by space id for the per-policy lookup; ToDictionary throws if two spaces share
            // an id.
            var spaces = (await spaceStore
                    .WithFullTableCache()
                    .Query()
                    .ToListAsync(cancellationToken))
                .ToDictionary(x => x.Id.ToSpaceId(), x => x);

            foreach (var machinePolicy in machinePolicies)
            {
                // Every policy's space must be present in the dictionary, otherwise the indexer
                // throws KeyNotFoundException and the rest of the run stops.
                var space = spaces[machinePolicy.SpaceId];

                if (space.TaskQueueStopped)
                {
                    logger.Information("Skipping scheduled task {ScheduledTask} for machine policy {MachinePolicy} ({MachinePolicyId}) in Space {Space} ({SpaceId}) as the Space task queue is stopped.",
                        nameof(QueueHealthCheckTasksJob),
                        machinePolicy.Name,
                        machinePolicy.Id,
                        space.Name,
                        space.Id);
                    continue;
                }

                if (space.IsPrivate)
                {
                    logger.Information("Skipping scheduled task {ScheduledTask} for machine policy '{MachinePolicy}' ({MachinePolicyId}) in Private Space {SpaceId}.",
                        nameof(QueueHealthCheckTasksJob),
                        machinePolicy.Name,
                        machinePolicy.Id,
                        space.Id);
                    continue;
                }

                // A null lastQueued means the policy has no queued check on record.
                var lastQueued = lastQueuedTimes.Get(machinePolicy);
                if (ShouldRun(machinePolicy, lastQueued))
                {
                    var policyTaskCreated = await CreateHealthCheckForMachinePolicy(machinePolicy, taskStore.ForSpace(machinePolicy.SpaceId), cancellationToken);
                    taskCreated = taskCreated || policyTaskCreated;
                }
            }

            return taskCreated;
        }

        /// <summary>
        /// A cron expression takes priority over an interval when both are set. A policy with
        /// neither never runs, and a policy with a schedule but no history always runs.
        /// </summary>
        bool ShouldRun(MachinePolicy machinePolicy, DateTimeOffset? lastQueued)
        {
            if (machinePolicy.MachineHealthCheckPolicy.HealthCheckInterval == null && string.IsNullOrEmpty(machinePolicy.MachineHealthCheckPolicy.HealthCheckCron)) return false;
            if (lastQueued == null) return true;

            var machineHealthCheckPolicy = machinePolicy.MachineHealthCheckPolicy;

            if (!string.IsNullOrEmpty(machineHealthCheckPolicy.HealthCheckCron))
            {
                // A missing timezone falls back to UTC.
                var timezone = machineHealthCheckPolicy.HealthCheckCronTimezone ?? "UTC";
                // The cron is evaluated in the policy's wall-clock time. For example, a last queue
                // at 12:00 UTC in a +10:00 zone becomes 22:00 before the next occurrence is found.
                var lastRunInTimezone = ConvertToTimeZone(lastQueued.Value.UtcDateTime, timezone);
                var cronExpressionParser = CronExpressionParser.Parse(machineHealthCheckPolicy.HealthCheckCron);
                var nextRunInTimezone = cronExpressionParser.GetNextOccurrence(lastRunInTimezone);
                var nowUtc = clock.GetUtcTime().UtcDateTime;
                try
                {
                    // The next occurrence is shifted back to UTC and compared with now; reaching
                    // it exactly counts as due.
                    return nowUtc >= ConvertFromTimeZoneToUtc(nextRunInTimezone, timezone);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Logs every value involved in the conversion, then rethrows, so the failure
                    // still ends this run.
                    logger.Information("Failed to convert time into UTC.");
                    logger.Information("* Now:                 {Now}", nowUtc);
                    logger.Information("* Cron expr:           {HealthCheckCron}", machineHealthCheckPolicy.HealthCheckCron);
                    logger.Information("* Last queued:         {LastQueued}", lastQueued.Value);
                    logger.Information("* Cron timezone:       {Timezone}", timezone);
                    logger.Information("* Last run (cron tz):  {LastRunInTimezone}", lastRunInTimezone);
                    logger.Information("* Next run (cron tz):  {NextRunInTimezone}", nextRunInTimezone);
                    throw;
                }
            }

            if (machineHealthCheckPolicy.HealthCheckInterval != null)
            {
                // Interval policies compare the time elapsed since the last queue. For example, a
                // one hour interval last queued 59 minutes ago is not yet due.
                var durationSinceLastRun = clock.GetUtcTime().Subtract(lastQueued.Value);
                return durationSinceLastRun >= machineHealthCheckPolicy.HealthCheckInterval.Value;
            }

            return false;
        }

        async Task<bool> CreateHealthCheckForMachinePolicy(MachinePolicy machinePolicy, IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            CancellationToken cancellationToken)
        {
            // Always delete the old checks even if we can't schedule a new one because we're lucky not to be queueing a new one and end up leaking checks
            var result = await cleaner.DeleteOldHealthChecksForPolicyAndFindWhetherItIsRunningOrRecentlyRan(machinePolicy, TasksToKeep, cancellationToken);
            // As with cloud targets, pruning to TasksToKeep happens first, and any result other
            // than Clean means no new task for this policy now.
            if (result != CleanupResult.Clean)
            {
                return false;
            }

            var queueTime = clock.GetUtcTime();
            // Here the id is allocated through the store's query executor, and the new task
            // records both the policy and its space.
            var task = ServerTask.QueueHealthCheckForMachinePolicy(
                (await (await serverTaskDocumentStore.GetQueryExecutorAsync(cancellationToken)).AllocateIdAsync<ServerTask, string>(cancellationToken)).ToServerTaskId(),
                machinePolicy.SpaceId,
                machinePolicy,
                queueTime);

            await serverTaskDocumentStore.Add(task, cancellationToken);

            return true;
        }

        /// <summary>
        /// TZConvert resolves the zone id, and adding the zone's offset at the given UTC instant
        /// turns it into wall-clock time in that zone.
        /// </summary>
        static DateTime ConvertToTimeZone(DateTime baseUtcDateTime, string timezoneId)
        {
            var timezone = TimeZoneConverter.TZConvert.GetTimeZoneInfo(timezoneId);
            return baseUtcDateTime + timezone.GetUtcOffset(baseUtcDateTime);
        }

        /// <summary>
        /// Reverses ConvertToTimeZone by subtracting the zone's offset, looked up for the
        /// wall-clock value passed in. For example, 22:00 in a +10:00 zone gives 12:00.
        /// </summary>
        static DateTime ConvertFromTimeZoneToUtc(DateTime baseUtcDateTime, string timezoneId)
        {
            var timezone = TimeZoneConverter.TZConvert.GetTimeZoneInfo(timezoneId);
            return baseUtcDateTime - timezone.GetUtcOffset(baseUtcDateTime);
        }
    }
}
