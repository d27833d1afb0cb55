/*
 * Runs as a once-per-cluster job on clusters with more than one registered node. It asks the
 * cleaner for a cleanup, and only if that reports Clean does it add the server task returned by
 * the factory's CleanOrphanedTasks to the store. The node count and the task add run in separate
 * units of work. The ServerTaskQueue coordinator key is pulsed last.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.ScheduledJobs.Jobs;

public class FailOrphanedTasksJob : IOnePerClusterJob
{
    readonly IServerTaskCleaner cleaner;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly INextRunTimeCalculator nextRunTimeCalculator;

    public FailOrphanedTasksJob(IServerTaskCleaner cleaner, IServerTaskFactory serverTaskFactory, IUnitOfWorkExecutor unitOfWorkExecutor, IBlockingThreadCoordinator blockingThreadCoordinator, INextRunTimeCalculator nextRunTimeCalculator)
    {
        this.cleaner = cleaner;
        this.serverTaskFactory = serverTaskFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.nextRunTimeCalculator = nextRunTimeCalculator;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // The schedule comes from the calculator, using this cron string plus the offset constant
        // set aside for this job.
        return nextRunTimeCalculator.GetNextBasedOnCronWithConstantRandomMinutes("*/1 * * *", NextRunTimeCalculator.Offset.FailOrphanedTasksJob);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        var isTheOnlyCalvaDorNode = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, bool>(async (queryExecutor, ct) => 
            await queryExecutor.Query<CalvaDorNode>().CountAsync(ct) <= 1
            , cancellationToken);

        // A count of zero or one returns here, so a single-node cluster never reaches the cleanup.
        if (isTheOnlyCalvaDorNode) return;

        var cleanupResult = await cleaner.PerformCleanupAndCheckCompletion("FailOrphanedTasks", cancellationToken);
        // Any result other than Clean ends the run before a task is created.
        if (cleanupResult != CleanupResult.Clean) return;

        await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>>(async (store, ct) =>
        {
            var orphanedTask = await serverTaskFactory.CleanOrphanedTasks(ct);

            await store.Add(orphanedTask, ct);
        }, cancellationToken);

        // This is pulsed only after the unit of work that adds the task has returned. It is
        // skipped on every early return above.
        blockingThreadCoordinator.Pulse("ServerTaskQueue");
    }
}
