/*
 * Queues a single space-deletion server task when deleted spaces are waiting and no such task is
 * already pending. It first asks the cleaner to tidy earlier DeleteSpaces tasks, keeping 10, and
 * stops unless the result is Clean. Then, inside one transaction, it checks the DeletedSpace table
 * and existing tasks, inserts and commits the new task, and pulses ServerTaskQueue.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Orchestration;

namespace CalvaDor.Schedules
{
    public class DeleteSpace : IScheduledTask
    {
        private readonly IRawRelationalStore store;
        private readonly IScheduledTaskCleaner cleaner;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public DeleteSpace(IRawRelationalStore store,
            IScheduledTaskCleaner cleaner,
            IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.store = store;
            this.cleaner = cleaner;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        public void Trigger()
        {
            var cleanerResult = cleaner.PerformCleanup("DeleteSpaces", 10);
            if (cleanerResult != CleanupResult.Clean)
                return;

            using (var connection = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "DeleteSpace"))
            {
                var deleteSpaceTask = ServerTask.CreateDeleteSpaceTask();
                var anySpacesPendingDeletion = connection.TableQuery<DeletedSpace>().Any();

                // Returns when no space is marked deleted, or when a task with the same name is
                // already Executing or Queued, so a second deletion task is never added alongside
                // a pending one.
                if (!anySpacesPendingDeletion || connection.Query<ServerTask>()
                    .Where(t => t.Name == deleteSpaceTask.Name)
                    .Where(t => new[] {TaskState.Executing, TaskState.Queued}.Contains(t.State))
                    .Any())
                    return;

                connection.Insert(deleteSpaceTask);
                connection.Commit();

                // Pulsing after Commit means the task row is committed by the time ServerTaskQueue
                // is signalled; early returns pulse nothing.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }
        }
    }
}
