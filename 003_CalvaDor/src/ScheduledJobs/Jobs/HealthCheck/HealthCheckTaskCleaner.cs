/*
 * Prunes stored health-check server tasks so that only the newest few finished ones in a scope are
 * kept. Each public method does its work inside one unit of work from the executor, which supplies
 * the task store, other services and a cancellation token. The two CleanupResult methods load
 * every task in a scope, pass the finished ones to DeleteFinishedTasks, and then give the whole
 * loaded list to a finder that reports whether a check is running or ran recently.
 * DeleteFinishedTasks is the shared step that orders tasks by queue time and removes every task
 * past the keep count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck;

public class HealthCheckTaskCleaner : IHealthCheckTaskCleaner
{
    readonly ILogger logger;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ISpacesCache spacesCache;
    readonly IClock clock;

    public HealthCheckTaskCleaner(ILogger logger, ISpacesCache spacesCache, IClock clock, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.logger = logger;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.spacesCache = spacesCache;
        this.clock = clock;
    }

    private async Task<string> ResolveSpaceWebUrl(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var spaceName = (await spacesCache.GetSpace(spaceId, cancellationToken))?.Name ?? "";

        var spaceUrl = UrlTemplate.Resolve(Route.Web.ForSystem().Spaces.Get, new { spaceId }, false);
        return $"[{spaceName}]({spaceUrl})";
    }

    public async Task<CleanupResult> DeleteOldHealthChecksForPolicyAndFindWhetherItIsRunningOrRecentlyRan(MachinePolicy machinePolicy, int numberToKeep, CancellationToken cancellationToken)
    {
        async Task<CleanupResult> TryDelete(CancellationToken ctRetry)
        {
            return await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>, IHealthCheckCleanupResultFinder, CleanupResult>(async (taskStore, healthCheckCleanupResultFinder, ct) =>
            {
                // Loads every task whose MachinePolicyId argument equals this policy's id, in any
                // state. Despite its name, completed also holds running tasks, which the finder
                // below needs.
                var completed = await taskStore.Query()
                    .Where(t => t.Arguments.ContainsKey("MachinePolicyId") && (string)t.Arguments["MachinePolicyId"] == machinePolicy.Id)
                    .ToListAsync(ct);

                await DeleteFinishedTasks(taskStore, numberToKeep, completed.Where(t => t.State.IsCompleted()), logger, ct);

                // The finder gets the list as it was loaded before deletion, so tasks removed just
                // above still count towards its answer.
                var recentRunningOrCancellingTask = healthCheckCleanupResultFinder.FindWhetherItIsRunningOrRecentlyRan(completed, logger, $"machine policy {machinePolicy.Id}");
                return recentRunningOrCancellingTask;
            }, ctRetry, nameof(DeleteOldHealthChecksForPolicyAndFindWhetherItIsRunningOrRecentlyRan));
        }

        return await TryDelete(cancellationToken);
    }

    public async Task<CleanupResult> DeleteOldHealthChecksForCloudTargetsAndFindWhetherItIsRunningOrRecentlyRan(SpaceId spaceId, int numberToKeep, CancellationToken cancellationToken)
    {
        async Task<CleanupResult> TryDelete(CancellationToken ctRetry)
        {
            return await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>, IHealthCheckCleanupResultFinder, CleanupResult>(async (taskStore, healthCheckCleanupResultFinder, ct) =>
            {
                // Matches every task that has a TargetId argument; spaceId is used only to label
                // the finder's log output.
                var completed = await taskStore.Query()
                    .Where(t => t.Arguments.ContainsKey("TargetId"))
                    .ToListAsync(ct);

                await DeleteFinishedTasks(taskStore, numberToKeep, completed.Where(t => t.State.IsCompleted()), logger, ct);

                var recentRunningOrCancellingTask = healthCheckCleanupResultFinder.FindWhetherItIsRunningOrRecentlyRan(completed, logger, $"space {spaceId}");
                return recentRunningOrCancellingTask;
            }, ctRetry, nameof(DeleteOldHealthChecksForCloudTargetsAndFindWhetherItIsRunningOrRecentlyRan));
        }

        return await TryDelete(cancellationToken);
    }

    public async Task Delete10ChecksOlderThan30Days(CancellationToken cancellationToken)
    {
        async Task TryDelete(CancellationToken ctRetry)
        {
            await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>, IReadOnlyDocumentStore<MachinePolicy, string>>(
                async (taskStore, machinePolicyStore, ct) =>
                {
                    // Loads every task that has a MachinePolicyId argument, whatever the policy.
                    var tasks = await taskStore.Query().Where(t => t.Arguments.ContainsKey("MachinePolicyId")).ToListAsync(ct);
                    foreach (var task in tasks)
                    {
                        // Tasks whose policy is not found are skipped. The first task whose policy
                        // exists triggers one cleanup over the whole loaded list, which keeps the
                        // newest 10 finished tasks across all policies, and then the loop stops.
                        // If no task's policy exists, nothing is deleted.
                        if (await machinePolicyStore.GetAsync((string?)task.Arguments["MachinePolicyId"], ct) != null)
                        {
                            await DeleteFinishedTasks(taskStore, 10, tasks.Where(t => t.State.IsCompleted()), logger, ct);
                            break;
                        }
                    }
                }, ctRetry, nameof(Delete10ChecksOlderThan30Days));
        }

        await TryDelete(cancellationToken);
    }

    static async Task DeleteFinishedTasks(IDocumentStore<ServerTask, string> taskStore, int numberToKeep, IEnumerable<ServerTask> completed, ILogger logger, CancellationToken ct)
    {
        // Tasks in a running state are never deleted, whatever the caller passes. Sorting newest
        // first and skipping numberToKeep removes the oldest: with 25 finished tasks and
        // numberToKeep 10, the 15 with the earliest QueueTime are deleted. With 10 or fewer,
        // nothing is.
        var toDelete = completed
            .Where(t => !ServerTaskStates.Running.Contains(t.State))
            .OrderByDescending(t => t.QueueTime)
            .Skip(numberToKeep)
            .ToList();

        foreach (var task in toDelete)
        {
            logger.Information("Deleting completed health check task {TaskId}", task.Id);
            // Removals are awaited one at a time, and each is logged with its task id first.
            await taskStore.Remove(task, ct, true);
        }
    }
}
