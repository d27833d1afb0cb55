/*
 * Once a day, queues a single, global server task that synchronises community step templates, with
 * the start time spread over a randomised window. Trigger uses one unit of work that gives a query
 * executor and the server-task store. It first requires the "SyncCommunityActionTemplates" cleanup
 * to be Clean, then reads the features configuration, and adds the task without auditing unless
 * the feature is switched off. The ServerTaskQueue is pulsed only when a task was added.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs;
public class QueueCommunityActionTemplatesSynchronizationTaskJob : IOnePerClusterJob, IRunnableJob
{
    readonly IServerTaskCleaner cleaner;
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IRandomConstant randomConstant;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IClock clock;

    public QueueCommunityActionTemplatesSynchronizationTaskJob(IServerTaskCleaner cleaner, IBlockingThreadCoordinator blockingThreadCoordinator, IServerTaskFactory serverTaskFactory, IRandomConstant randomConstant, IUnitOfWorkExecutor unitOfWorkExecutor, IClock clock)
    {
        this.cleaner = cleaner;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.serverTaskFactory = serverTaskFactory;
        this.randomConstant = randomConstant;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.clock = clock;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // The next 01:15 local occurrence is the base of the window; the cron is evaluated against
        // the local clock's DateTime.
        var result = CronExpressionParser.Parse("15 1 * * *").GetNextOccurrence(clock.GetLocalTime().DateTime);

        // A random offset of up to 43200 seconds (12 hours) is added, so the run falls between
        // 01:15 and about 13:15. For example, a value of 7200 gives 03:15.
        var randomOffsetSeconds = randomConstant.Get(0, 43200);

        var offset = TimeSpan.FromSeconds(randomOffsetSeconds);

        return result + offset;
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        var triggeredTasksForAnySpace = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor,
            IDocumentStore<ServerTask, string>, bool>(
            async (queryExecutor, serverTaskDocumentStore, ct) =>
            {
                // The cleanup check comes first, so while earlier sync tasks are not cleaned up,
                // nothing else is read or added and the result is false.
                if (await cleaner.PerformCleanupAndCheckCompletion("SyncCommunityActionTemplates", ct) !=
                    CleanupResult.Clean)
                {
                    return false;
                }

                var featureSwitches = await queryExecutor.LoadAsync<FeaturesConfiguration>(FeaturesConfiguration.SingletonId, ct);

                // A missing features document is treated as enabled; only a loaded configuration
                // with the flag explicitly off stops the sync.
                if (featureSwitches is not null && !featureSwitches.IsCommunityActionTemplatesEnabled)
                {
                    return false;
                }

                var task = await serverTaskFactory.SynchronizeCommunityStepTemplates(ct);
                await serverTaskDocumentStore.WithoutAuditing().Add(task, ct);

                return true;
            },
            cancellationToken);

        if (triggeredTasksForAnySpace)
        {
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}
