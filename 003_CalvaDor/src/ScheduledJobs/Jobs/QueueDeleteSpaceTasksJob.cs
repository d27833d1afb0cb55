/*
 * Every 30 seconds, starts the cleanup of deleted Spaces, but only when the "DeleteSpaces" cleanup
 * is Clean and at least one DeletedSpace row exists. A feature toggle picks how the work starts.
 * When the toggle is on, a StartDeletedSpaceCleanupCommand is sent on the service bus. When it is
 * off, a delete-space server task is added without auditing and the ServerTaskQueue is pulsed. No
 * unit of work is used; the injected stores are called directly.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.MessageContracts.ServiceBus.DeletedSpacesCleanup;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Sagas;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs;

public class QueueDeleteSpaceTasksJob : IOnePerClusterJob, IRunnableJob
{
    readonly IReadQueryExecutor readQueryExecutor;
    readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly IServerTaskCleaner cleaner;
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IClock clock;
    readonly DeleteSpacesSagaFeatureToggle featureToggle;
    readonly ICoreServiceBus coreServiceBus;

    public QueueDeleteSpaceTasksJob(
        IReadQueryExecutor readQueryExecutor,
        IDocumentStore<ServerTask, string> serverTaskDocumentStore,
        IServerTaskCleaner cleaner,
        IBlockingThreadCoordinator blockingThreadCoordinator,
        IServerTaskFactory serverTaskFactory,
        IClock clock,
        DeleteSpacesSagaFeatureToggle featureToggle,
        ICoreServiceBus coreServiceBus)
    {
        this.readQueryExecutor = readQueryExecutor;
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.cleaner = cleaner;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.serverTaskFactory = serverTaskFactory;
        this.clock = clock;
        this.featureToggle = featureToggle;
        this.coreServiceBus = coreServiceBus;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // The next run is a fixed 30 seconds from the local time of the calculation, so at
        // 10:00:00 the next run is 10:00:30.
        return clock.GetLocalTime().AddSeconds(30);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        // The cleanup check runs before the DeletedSpace query, so while earlier delete tasks are
        // still being cleaned up, no work is started even if deleted Spaces are waiting.
        var cleanupStatus = await cleaner.PerformCleanupAndCheckCompletion("DeleteSpaces", cancellationToken);

        if (cleanupStatus != CleanupResult.Clean)
        {
            return;
        }

        var hasWork = await DeletedSpacesAreAwaitingCleanup(cancellationToken);
        if (!hasWork)
        {
            return;
        }

        if (featureToggle.IsEnabled)
        {
            // On the bus path no server task is created, so the queue is not pulsed.
            await coreServiceBus.Send(new StartDeletedSpaceCleanupCommand(), cancellationToken);
        }
        else
        {
            var task = await serverTaskFactory.CreateDeleteSpaceTask(cancellationToken);

            await serverTaskDocumentStore.WithoutAuditing().Add(task, cancellationToken);
            // The pulse follows the add, so the queue is woken only after the task has been
            // stored.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }

    async Task<bool> DeletedSpacesAreAwaitingCleanup(CancellationToken cancellationToken)
    {
        // AnyAsync only has to find one DeletedSpace row to report work; the job never counts or
        // loads the deleted Spaces themselves.
        return await readQueryExecutor.Query<DeletedSpace>().AnyAsync(cancellationToken);
    }
}
