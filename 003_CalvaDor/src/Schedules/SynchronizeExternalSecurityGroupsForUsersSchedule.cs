/*
 * Queues a server task that synchronises external security groups for users, at startup and then
 * hourly, on the cluster leader only. Each trigger first lets the cleaner prune earlier tasks of
 * that name, keeping 10. It inserts a new task only when the cleaner reports it is ready, then
 * commits and wakes the task queue.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using CalvaDor.Orchestration;

namespace CalvaDor.Schedules
{
    public class SynchronizeExternalSecurityGroupsForUsersSchedule : IRunOnASchedule<SynchronizeExternalSecurityGroupsForUsers>
    {
        /// <summary>
        /// The flag is per instance, so the first call returns zero and a sync is queued as soon as
        /// scheduling starts.
        /// </summary>
        bool firstRun = true;
        public bool IsEnabled { get; set; } = true;

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.Zero;
            }
            return TimeSpan.FromHours(1);
        }

        public bool AppliesToLeadershipRank(LeadershipRank rank)
        {
            // Restricting this to the leader keeps several nodes from each queuing the same sync.
            return rank == LeadershipRank.Leader;
        }
    }

    public class SynchronizeExternalSecurityGroupsForUsers : IScheduledTask
    {
        /// <summary>
        /// Passed to the cleaner as the number of earlier tasks of this name to retain.
        /// </summary>
        public const int TasksToKeep = 10;

        readonly IOctopusRelationalStore store;
        readonly IScheduledTaskCleaner cleaner;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public SynchronizeExternalSecurityGroupsForUsers(IOctopusRelationalStore store, IScheduledTaskCleaner cleaner, IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.cleaner = cleaner;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        public void Trigger()
        {
            using var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "SynchronizeExternalSecurityGroupsForUsers");
            var cleanerResult = cleaner.PerformCleanup("SynchronizeExternalSecurityGroupsForUsers", TasksToKeep);

            // For any other cleaner result the method returns before inserting, and the
            // transaction is left uncommitted.
            if (cleanerResult != ScheduledTaskCleanerResult.ReadyToAddNewTask)
            {
                return;
            }

            var task = new ServerTask(null, "SynchronizeExternalSecurityGroupsForUsers", "Synchronize external security groups", DateTimeOffset.UtcNow, null);
            transaction.Insert(task);
            transaction.Commit();
            // The pulse comes after Commit, so the woken queue can already see the new task.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}
