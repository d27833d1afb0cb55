/*
 * Queues a system integrity check server task when the scheduled task cleaner reports that one may
 * be added, keeping at most TasksToKeep such tasks by name. The task has no space id and no
 * concurrency tag, and the task queue is pulsed after the commit so it picks the task up promptly.
 */
using System;
using Nevermore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using CalvaDor.Orchestration;

namespace CalvaDor.Schedules
{
    public class RunSystemIntegrityCheck : IScheduledTask
    {
        public const int TasksToKeep = 3;
        readonly IOctopusRelationalStore store;
        readonly IScheduledTaskCleaner cleaner;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public RunSystemIntegrityCheck(Core.RelationalStorage.IOctopusRelationalStore store, IScheduledTaskCleaner cleaner, IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.cleaner = cleaner;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        public void Trigger()
        {
            using (var session = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "RunSystemIntegrityCheck"))
            {
                var existingSystemIntegrityCheckTask = cleaner.PerformCleanup("SystemIntegrityCheck", TasksToKeep);

                // Any result other than TaskAdded returns without inserting, and the transaction
                // is disposed uncommitted.
                if (existingSystemIntegrityCheckTask != AddScheduledTaskResult.TaskAdded)
                {
                    return;
                }

                var serverTask = new ServerTask(null, "SystemIntegrityCheck", "Check System Integrity", DateTimeOffset.UtcNow);

                session.Insert(serverTask);
                session.Commit();
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }
        }
    }
}
