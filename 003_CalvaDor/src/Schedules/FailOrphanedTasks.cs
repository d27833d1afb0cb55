/*
 * Queues a FailOrphanedTasks server task, but only in a cluster with more than one node. A first
 * transaction counts CalvaDorNode rows. The cleaner then prunes earlier tasks of the same name,
 * keeping 5, and the method continues only on a Clean result. The new task is inserted and
 * committed in a second transaction, with no queue pulse.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Schedules
{
    public class FailOrphanedTasks : IScheduledTask
    {
        private readonly IScheduledTaskCleaner cleaner;
        private readonly IOctopusRelationalStore store;
        const int TasksToKeep = 5;
        const string TaskName = "FailOrphanedTasks";

        public FailOrphanedTasks(IScheduledTaskCleaner cleaner, IOctopusRelationalStore store)
        {
            this.cleaner = cleaner;
            this.store = store;
        }

        public void Trigger()
        {
            using (var connection = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "FailOrphanedTasks Trigger"))
            {
                // A count of 0 or 1 returns before any cleanup, so a single-node install never
                // creates this task.
                var nodes = connection.Query<CalvaDorNode>().Count();
                // There is only one server, no need to use this or worry about things operating in parallel.
                if (nodes <= 1)
                    return;
            }

            var result = cleaner.PerformCleanup(TaskName, TasksToKeep);
            if (result != CleanupResult.Clean)
                return;

            var serverTask = new ServerTask(null, TaskName, "Clean orphaned tasks", DateTimeOffset.UtcNow, null);

            using (var connection = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "FailOrphanedTasks Trigger"))
            {
                connection.Insert(serverTask);
                connection.Commit();
            }
        }
    }
}
