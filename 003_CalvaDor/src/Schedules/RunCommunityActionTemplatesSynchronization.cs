/*
 * Schedules and queues a daily server task that synchronizes community step templates. The
 * schedule fires only on the leader, first 30 seconds after start, then once a day. Each trigger
 * asks the cleaner whether a new task may be added, skips it when the feature is switched off, and
 * otherwise inserts the task, commits, and wakes the task queue.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Orchestration;

namespace CalvaDor.Schedules
{
    public class RunCommunityActionTemplatesSynchronizationSchedule : IRunOnASchedule<RunCommunityActionTemplatesSynchronization>
    {
        /// <summary>
        /// Flipped on the first call, so only the first interval is short; every later call returns
        /// one day.
        /// </summary>
        bool firstRun = true;

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            return rank == LeadershipRank.Leader;
        }

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromSeconds(30);
            }
            return TimeSpan.FromDays(1);
        }

        public bool IsEnabled { get; set; } = true;
    }

    public class RunCommunityActionTemplatesSynchronization : IScheduledTask
    {
        public const int TasksToKeep = 3;
        readonly IOctopusRelationalStore store;
        readonly IScheduledTaskCleaner cleaner;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public RunCommunityActionTemplatesSynchronization(Core.RelationalStorage.IOctopusRelationalStore store, IScheduledTaskCleaner cleaner, IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.cleaner = cleaner;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        public void Trigger()
        {
            using (var session = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "RunCommunityActionTemplatesSynchronization"))
            {
                // The cleaner works on tasks with this name, keeping TasksToKeep of them; any
                // result other than TaskAdded ends the trigger with nothing inserted.
                var existingSynchronizeCommunityActionTemplatesTask = cleaner.PerformCleanup("SyncCommunityActionTemplates", TasksToKeep);

                if (existingSynchronizeCommunityActionTemplatesTask != AddScheduledTaskResult.TaskAdded)
                {
                    return;
                }

                var featureSetting = session.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);

                // A missing configuration row does not block the task; only a loaded configuration
                // with the feature turned off does.
                if (featureSetting != null && !featureSetting.IsCommunityActionTemplatesEnabled)
                {
                    return;
                }

                // The task has no space id, and its concurrency tag uses the same name as the
                // task, so runs carrying that tag can be kept from overlapping.
                var serverTask = new ServerTask(null, "SyncCommunityActionTemplates", "Synchronize Community Step Templates", DateTimeOffset.UtcNow) { ConcurrencyTag = "SyncCommunityActionTemplates" };

                session.Insert(serverTask);
                session.Commit();
                // Pulsed after the commit so the queue wakes only once the new task is stored.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }
        }
    }
}
