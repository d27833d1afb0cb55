using System;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks;
using Octopus.Time;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.ScheduledJobs.Jobs;

/// <summary>
/// Runs on one node per cluster, so the acquire-packages tasks are queued once per run rather than
/// once per node.
/// </summary>
public class QueueAcquireStepPackagesTasksJob : IOnePerClusterJob, IRunnableJob
{
    readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly IServerTaskCleaner cleaner;
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IClock clock;

    public QueueAcquireStepPackagesTasksJob(
        IDocumentStore<ServerTask, string> serverTaskDocumentStore,
        IServerTaskCleaner cleaner,
        IBlockingThreadCoordinator blockingThreadCoordinator,
        IServerTaskFactory serverTaskFactory,
        IClock clock)
    {
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.cleaner = cleaner;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.serverTaskFactory = serverTaskFactory;
        this.clock = clock;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // The next run is one hour after the current local time from the injected clock. Each run
        // schedules the one after it.
        return clock.GetLocalTime().AddHours(1);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        // The name passed here must match the task the factory creates, or the duplicate check
        // would never find it; an active (or queued) task means no other one is queued.
        var taskResult = await cleaner.PerformCleanupAndCheckCompletion(ServerTaskNames.AcquireStepPackages, cancellationToken);
        if (taskResult != CleanupResult.Clean)
            return;

        var task = await serverTaskFactory.AcquireStepPackagesTask(cancellationToken);
        await serverTaskDocumentStore.WithoutAuditing().Add(task, cancellationToken);

        // Pulse the ServerTaskQueue so the new task can be processed immediately.
        blockingThreadCoordinator.Pulse("ServerTaskQueue");
    }
}
