/*
 * Queues a re-index of the built-in package repository once, shortly after start-up, on the leader
 * only. The schedule class is bound to the task class through its generic interface. When
 * triggered, the task walks every space and skips spaces whose feed has synchronisation turned off
 * or whose task cleanup returns a non-default result. It adds one re-index server task per
 * remaining space in a single transaction, then commits and pulses the task queue.
 */
using System;
using System.Linq;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.Orchestration;
using Octopus.Shared.Diagnostics;
using Nevermore;

namespace CalvaDor.Schedules
{
    public class SynchronizeBuiltInPackageRepositoryIndexSchedule : IRunOnASchedule<SynchronizeBuiltInPackageRepositoryIndex>
    {
        /// <summary>
        /// Instance state: the first call after construction returns the short start-up delay and
        /// clears this flag.
        /// </summary>
        bool firstRun = true;
        public bool IsEnabled { get; set; } = true;

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;

                // Run 30 seconds after start up to update the index after starting
                return TimeSpan.FromSeconds(30);
            }

            // After that, effectively never run again
            return TimeSpan.FromDays(36500);
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            // Only the leader rank gets this schedule, so other cluster nodes do not queue their
            // own re-index.
            return rank == LeadershipRank.Leader;
        }
    }

    public class SynchronizeBuiltInPackageRepositoryIndex : IScheduledTask
    {
        /// <summary>
        /// Passed to the cleaner as the number of earlier re-index tasks to keep per space.
        /// </summary>
        public const int TasksToKeep = 10;
        readonly IOctopusRelationalStore store;
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly ILogWithContext log = Log.Octopus();

        public SynchronizeBuiltInPackageRepositoryIndex(IOctopusRelationalStore store, ISpaceContextSwitcher spaceContextSwitcher,
            IBlockingThreadCoordinator blockingThreadCoordinator, IBuiltInPackageRepository builtInPackageRepository)
        {
            this.store = store;
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.builtInPackageRepository = builtInPackageRepository;
        }

        public void Trigger()
        {
            // Every task goes through the caller's single transaction, so the tasks for all spaces
            // are committed together or not at all.
            int CreateTasks(IOctopusRelationalTransaction transaction)
            {
                var created = 0;
                var spaces = transaction.TableQuery<Space>().ToList();

                foreach (var space in spaces)
                {
                    // True here means synchronisation is disabled; each space is checked in its
                    // own transaction opened from the space-scoped store.
                    var result = spaceContextSwitcher.PerformInSpaceContext<IOctopusRelationalStore, bool>(space.Id, spaceStore =>
                    {
                        using (var spaceTransaction =
                            spaceStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, null))
                        {
                            return !IsSynchronisationEnabled(space.Id, spaceTransaction);
                        }
                    });

                    if (result)
                        continue;

                    var cleanupResult = spaceContextSwitcher.PerformInSpaceContext<IScheduledTaskCleaner, CleanupResult>(space.Id, cleaner =>
                        cleaner.PerformCleanup("SynchronizeBuiltInPackageRepositoryIndex", TasksToKeep));

                    // Any non-default cleanup result skips task creation for that space in this
                    // run.
                    if (cleanupResult != default(CleanupResult))
                        continue;

                    var typedTask = new ServerTask(space.Id, "SynchronizeBuiltInPackageRepositoryIndex", "Re-index built-in package repository", DateTimeOffset.UtcNow, null);
                    transaction.ForSpace(space).Insert(typedTask);
                    created++;
                }

                return created;
            }

            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "SynchronizeBuiltInPackageRepositoryIndex"))
            {
                var newlyCreatedTaskCount = CreateTasks(transaction);

                // With nothing queued, the transaction is disposed without a commit and the queue
                // is not pulsed.
                if (newlyCreatedTaskCount <= 0)
                    return;

                transaction.Commit();
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }
        }

        /// <summary>
        /// Only an explicit false on an existing feed disables synchronisation; a missing feed
        /// counts as enabled. The space ID is used only in the log message.
        /// </summary>
        bool IsSynchronisationEnabled(string spaceId, IOctopusQueryExecutor transaction)
        {
            var feed = builtInPackageRepository.GetFeed(transaction);
            if (feed != null && (feed.IsBuiltInRepoSyncEnabled == false))
            {
                log.Info("Octopus built-in repository for " + spaceId + " has synchronization disabled.");

                return false;
            }

            return true;
        }
    }
}
