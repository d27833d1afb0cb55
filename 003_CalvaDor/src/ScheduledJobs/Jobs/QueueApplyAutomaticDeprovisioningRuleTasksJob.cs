/*
 * Once an hour, queues one automatic-deprovisioning-rules server task for each Space whose task
 * queue is running and whose earlier tasks of that kind have been cleaned up. Trigger does all its
 * reads and writes inside one unit-of-work call, which supplies the server-task store and a
 * read-only Space store. For each Space it checks the stop flag, runs the cleanup check inside
 * that Space's context, and then creates the task and adds it without auditing. The lambda reports
 * whether any task was added, and only then is the ServerTaskQueue coordinator pulsed, after
 * Execute has returned.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs;

public class QueueApplyAutomaticDeprovisioningRuleTasksJob : IOnePerClusterJob, IRunnableJob
{
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly ISpaceContextSwitcher spaceContextSwitcher;
    readonly ILogger logger;
    readonly INextRunTimeCalculator nextRunTimeCalculator;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public QueueApplyAutomaticDeprovisioningRuleTasksJob(IBlockingThreadCoordinator blockingThreadCoordinator, ISpaceContextSwitcher spaceContextSwitcher, ILogger logger, INextRunTimeCalculator nextRunTimeCalculator, IServerTaskFactory serverTaskFactory, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.spaceContextSwitcher = spaceContextSwitcher;
        this.logger = logger;
        this.nextRunTimeCalculator = nextRunTimeCalculator;
        this.serverTaskFactory = serverTaskFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public DateTimeOffset GetNextRunTime()
    {
        return CalculateNextRunTimeForJob(
            cronExpression: "0 */1 * * *",
            nextRunTimeCalculator);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        var triggeredTasksForAnySpace = await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>, IReadOnlyDocumentStore<Space, string>, bool>(
            async (serverTaskDocumentStore, spaceDocumentStore, ct) =>
            {
                // The whole Space list is materialised before the loop, so every Space, including
                // stopped ones, is visited in this one pass.
                var spaces = await spaceDocumentStore.WithFullTableCache().Query().ToListAsync(ct);

                var tasksCreated = 0;
                foreach (var space in spaces)
                {
                    if (space.TaskQueueStopped)
                    {
                        logger.Information("Skipping scheduled task {JobName} in Space {SpaceName} ({SpaceId:l}) as the Space task queue is stopped.", nameof(QueueApplyAutomaticDeprovisioningRuleTasksJob), space.Name, space.Id);
                        continue;
                    }

                    var spaceId = space.Id.ToSpaceId();
                    // The IServerTaskCleaner is resolved through the Space context for each Space
                    // rather than held as a field, so each cleanup check runs under that Space's
                    // id with the "AutomaticDeprovisioningRules" key.
                    var cleanupStatus = await spaceContextSwitcher.PerformInSpaceContext<IServerTaskCleaner, CleanupResult>(
                        spaceId,
                        async (cleaner, token) => await cleaner.PerformCleanupAndCheckCompletion("AutomaticDeprovisioningRules", token),
                        ct);
                
                    // Any result other than Clean skips only this Space; the others are still
                    // processed, and this one is checked again on the next hourly run.
                    if (cleanupStatus != CleanupResult.Clean)
                    {
                        continue;
                    }

                    var task = await serverTaskFactory.ApplyAutomaticDeprovisioningRules(spaceId, ct);
                    await serverTaskDocumentStore.WithoutAuditing().Add(task, ct);
                    tasksCreated++;
                }

                // A count is kept instead of pulsing inside the loop, so the queue is pulsed at
                // most once per run and only after the unit of work has finished. With no Spaces,
                // or with every Space skipped, the result is false and no pulse is sent.
                return tasksCreated > 0;
            },
            cancellationToken);

        if (triggeredTasksForAnySpace)
        {
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
    
    /// <summary>
    /// This is the only place the schedule offset is applied; the calculator's result is converted
    /// to a DateTimeOffset for the scheduler.
    /// </summary>
    static DateTimeOffset CalculateNextRunTimeForJob(string cronExpression, INextRunTimeCalculator nextRunTimeCalculator)
    {
        var result = nextRunTimeCalculator.GetNextBasedOnUtcCronWithScheduleOffset(cronExpression, NextRunTimeCalculator.Offset.QueueAutomaticDeprovisioningRuleTasksJob);

        return result.ToDateTimeOffset();
    }
}
