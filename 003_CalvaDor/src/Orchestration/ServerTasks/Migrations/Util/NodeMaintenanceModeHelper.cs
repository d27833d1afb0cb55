/*
 * Manages this node's own maintenance (drain) flag and waits for the server's other tasks to
 * finish. SetDrain writes the flag on the current node record only when the value changes.
 * WaitForOtherTasksToFinish counts unfinished server tasks in a fresh unit of work each round,
 * leaving out the calling task. It stops polling when none remain or cancellation is requested.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Results;
using Octopus.TinyTypes;

namespace CalvaDor.Orchestration.ServerTasks.Migrations.Util;

internal class NodeMaintenanceModeHelper(
    IOctopusClusterService octopusClusterService,
    IUnitOfWorkExecutor unitOfWorkExecutor
)
    : INodeMaintenanceModeHelper
{
    #region Synchronous methods

    public void SetDrain(bool shouldDrain)
    {
        unitOfWorkExecutor.Execute<IOctopusRelationalTransaction>(async (transaction, ct) =>
        {
            var currentNode = await octopusClusterService.GetCurrentNode(transaction, ct);

            // The update is skipped when the flag already matches, so calling this twice with the
            // same value writes once at most.
            if (currentNode.IsInMaintenanceMode != shouldDrain)
            {
                currentNode.IsInMaintenanceMode = shouldDrain;
                transaction.Update(currentNode);
            }
        }, cancellationToken: CancellationToken.None).AsSync();
    }

    #endregion

    #region Async methods

    public async Task WaitForOtherTasksToFinish(ITaskContext taskContext, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // Passes the task's own id so the query leaves it out of the count.
        await WaitForOtherTasksToFinish(taskLog.Verbose, cancellationToken, taskContext.TaskId);
    }

    /// <summary>
    /// Polls every 15 seconds until no unfinished task other than the executing one remains. Cancellation ends
    /// the loop quietly, or throws from the delay, without ever returning a "finished" signal.
    /// </summary>
    public async Task WaitForOtherTasksToFinish(Action<string> logVerbose, CancellationToken cancellationToken, string executingTaskId = "")
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Each poll runs in its own unit of work with CancellationToken.None, so a query
            // already running is not interrupted; cancellation is seen only at the loop test and
            // during the delay.
            var result = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, bool>(async (queryExecutor, ct) =>
            {
                var logMessage = "Waiting for all other Octopus Deploy nodes to drain. This can take some time if there are running tasks, project deployments or machine health checks in progress.";

                var currentNode = await octopusClusterService.GetCurrentNode(queryExecutor, ct);

                // The extra guidance and task id are added only when a calling task was named.
                if (!string.IsNullOrEmpty(executingTaskId))
                {
                    logMessage += $" In maintenance mode, this task will need to wait for the active tasks to finish before it is allowed to run. Disable the CalvaDor service to speed up this process.";
                    logMessage += $" The task id is '{executingTaskId}'.";
                }

                logVerbose(logMessage);

                // The task that is waiting is excluded, because it would otherwise count itself
                // and wait forever.
                var activeTaskCount = await queryExecutor.Query<ServerTask>()
                    .With(new ServerTasks.Filters.NotCompletedFilter())
                    .Where(t => t.Id != executingTaskId)
                    .CountAsync(ct);

                // With executing task T1 and unfinished tasks T1 and T2, the count is 1 and the
                // loop waits 15 seconds; once T2 completes, the count is 0 and the method returns.
                // With the default empty id nothing is excluded, so every unfinished task counts.
                var canRun = activeTaskCount == 0;
                if (canRun)
                {
                    logMessage = $"All other Octopus Deploy nodes have finished draining. Setting node {currentNode.Id} to maintenance mode Drain.";
                    logVerbose(logMessage);
                }

                return canRun;
            }, CancellationToken.None);

            if (result)
                return;

            await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);
        }
    }

    #endregion
}
