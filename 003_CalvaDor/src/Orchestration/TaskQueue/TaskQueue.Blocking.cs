using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.TaskQueue
{
    public partial class TaskQueue
    {
        /// <summary>
        /// A task is held back while an earlier task with its concurrency tag, or an earlier upgrade
        /// in its environment, is still active (the same tasks the task's "blocked by" list shows).
        /// </summary>
        async Task<bool> IsTaskBlockedByCurrentlyExecutingTasks(ServerTask task, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutorProvider.GetExecutor().Execute<IBlockingTaskService, bool>(
                async (blockingTaskService, ct) =>
                {
                    var concurrentTasks = await blockingTaskService.GetBlockingTasksByConcurrencyTag(task, ct);
                    if (concurrentTasks.Length > 0)
                        return true;

                    var upgradeTasksInSameEnvironment = await blockingTaskService.GetUpgradeTasksInSameEnvironment(task, ct);
                    return upgradeTasksInSameEnvironment.Length > 0;
                },
                cancellationToken, "TaskQueue.IsTaskBlockedByCurrentlyExecutingTasks");
        }
    }
}
