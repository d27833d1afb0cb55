using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.ServerTasks;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck
{
    public class HealthCheckCleanupResultFinder : IHealthCheckCleanupResultFinder
    {
        private readonly IClock clock;

        public HealthCheckCleanupResultFinder(IClock clock)
        {
            this.clock = clock;
        }

        /// <summary>
        /// There are 3 states:
        /// - Task is clearly running, either a task is waiting for a resource or a tentacle etc.
        /// We prevent any further health checks from running until this state clears
        /// - All tasks are done, it was recently! We will want to quickly cancel all previous health checks
        /// - All tasks are done, and we want to leave the last task, and cancel all the others
        /// </summary>
        public CleanupResult FindWhetherItIsRunningOrRecentlyRan(List<ServerTask> healthCheckTasks, ILogger logger, string logIdentifier)
        {
            CleanupResult Finished()
            {
                // The most recent task is chosen by queue time, not completion time. A task queued
                // later but finished earlier still wins.
                var mostRecentlyFinishedTask = healthCheckTasks.MaxBy(t => t.QueueTime);

                // An empty task list counts as finished for a while, so checks may proceed.
                if (mostRecentlyFinishedTask == null)
                {
                    return CleanupResult.Clean;
                }

                if (FinishedRecently(mostRecentlyFinishedTask))
                {
                    logger.Information("The last health check in the {LogIdentifier} finished only recently; waiting a little while before running again.", logIdentifier);
                    return CleanupResult.LastTaskFinishedOnlyRecently;
                }

                return CleanupResult.Clean;
            }

            bool FinishedRecently(ServerTask lastCompleted)
            {
                var now = clock.GetUtcTime();
                // A task with no completion time is measured from when it was queued.
                var lastCompletedOrQueued = lastCompleted.CompletedTime ?? lastCompleted.QueueTime;
                // For example, a task completed at 10:00:30 and checked at 10:01:10 is 40 seconds
                // old, so it counts as recent. At 10:01:30 or later it does not.
                return now.Subtract(lastCompletedOrQueued) < TimeSpan.FromMinutes(1);
            }

            bool HasOutstandingTasks(IEnumerable<ServerTask> tasks)
            {
                return tasks.Any(task => ServerTask.RunningStates.Contains(task.State));
            }

            // The running check comes first, so any task still in a running state yields
            // StillRunning, however recently the others finished.
            if (HasOutstandingTasks(healthCheckTasks))
            {
                logger.Warning(
                    "Outstanding health checks {LogIdentifier} were not completed before the next task was due to be scheduled. If this error persists, check the Tasks tab for any running health check tasks, and cancel them manually.",
                    logIdentifier);
                return CleanupResult.OutstandingTasksAreStillRunning;
            }

            return Finished();
        }
    }
}
