/*
 * Queues one retention-policy server task per eligible Space, on a cron schedule read from the
 * retention-policies configuration store each time the next run is calculated. Inside one unit of
 * work, Trigger loads every Space and skips those whose task queue is stopped and those marked
 * private, logging why. For the rest it runs the "Retention" cleanup check in the Space's context
 * and adds a task without auditing only when cleanup is Clean. The ServerTaskQueue is pulsed once,
 * after the unit of work, and only if at least one task was added.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Schedules;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs;

public class QueueApplyRetentionPolicyTasksJob : IOnePerClusterJob, IRunnableJob
{
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly ISpaceContextSwitcher spaceContextSwitcher;
    readonly ILogger logger;
    readonly INextRunTimeCalculator nextRunTimeCalculator;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IRetentionPoliciesConfigurationStore configurationStore;

    public QueueApplyRetentionPolicyTasksJob(
        IBlockingThreadCoordinator blockingThreadCoordinator,
        ISpaceContextSwitcher spaceContextSwitcher,
        ILogger logger,
        INextRunTimeCalculator nextRunTimeCalculator,
        IServerTaskFactory serverTaskFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IRetentionPoliciesConfigurationStore configurationStore)
    {
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.spaceContextSwitcher = spaceContextSwitcher;
        this.logger = logger;
        this.nextRunTimeCalculator = nextRunTimeCalculator;
        this.serverTaskFactory = serverTaskFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.configurationStore = configurationStore;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // The cron expression is read from the configuration store on every call, so a changed
        // retention schedule applies from the next calculation without restarting the job.
        return ScheduleConfiguration.CalculateNextRunTimeForRetentionPolicyJob(
            configurationStore.GetRetentionPoliciesCronExpression(),
            nextRunTimeCalculator);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        var triggeredTasksForAnySpace = await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>, IReadOnlyDocumentStore<Space, string>, bool>(
            async (serverTaskDocumentStore, spaceDocumentStore, ct) =>
            {
                var spaces = await spaceDocumentStore.WithFullTableCache().Query().ToListAsync(ct);

                var tasksCreated = 0;
                foreach (var space in spaces)
                {
                    // The stop check comes before the private check, so a Space that is both
                    // stopped and private is logged only as stopped.
                    if (space.TaskQueueStopped)
                    {
                        logger.Information(
                            "Skipping scheduled task QueueApplyRetentionPolicyTasksJob in Space {SpaceName} ({SpaceId:l}) as the Space task queue is stopped.", space.Name, space.Id);
                        continue;
                    }
                    
                    // Private Spaces are skipped entirely, so no cleanup check runs for them and
                    // no retention task is queued.
                    if (space.IsPrivate)
                    {
                        logger.Information(
                            "Skipping scheduled task QueueApplyRetentionPolicyTasksJob in Private Space {SpaceId}.",
                            space.Id);
                        continue;
                    }

                    var spaceId = space.Id.ToSpaceId();
                    // The lambda's parameter types are written out, which lets the generic
                    // arguments of PerformInSpaceContext be inferred: the cleaner is resolved for
                    // this Space and the result is a CleanupResult.
                    var cleanupStatus = await spaceContextSwitcher.PerformInSpaceContext(
                        spaceId,
                        async (IServerTaskCleaner cleaner, CancellationToken token) => await cleaner.PerformCleanupAndCheckCompletion("Retention", token),
                        ct);
                
                    // A Space whose earlier "Retention" tasks are not yet cleaned up gets no new
                    // task this run, which prevents a second retention task from being queued
                    // beside an unfinished one.
                    if (cleanupStatus != CleanupResult.Clean)
                    {
                        continue;
                    }

                    var task = await serverTaskFactory.ApplyRetentionPolicies(spaceId, ct);
                    await serverTaskDocumentStore.WithoutAuditing().Add(task, ct);
                    tasksCreated++;
                }

                // The flag comes out of the unit of work, so the pulse below happens only after
                // Execute returns and only when some Space actually got a task.
                return tasksCreated > 0;
            },
            cancellationToken);

        if (triggeredTasksForAnySpace)
        {
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}
