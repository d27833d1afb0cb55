/*
 * Queues ArgoCD gateway health-check server tasks at a fixed configured interval, one task for
 * each Space that owns at least one gateway. Trigger reads the gateway and Space stores directly,
 * without a unit of work. For each Space that has gateways and a running task queue, it adds the
 * task without auditing and then runs the "ArgoCDGatewayHealthCheck" cleanup. The ServerTaskQueue
 * is pulsed at the end of every run, whether or not any task was added.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs;

public class QueueArgoCDGatewayHealthCheckJob : IOnePerClusterJob, IRunnableJob
{
    readonly IClock clock;
    readonly IArgoCDGatewayHealthCheckConfiguration configuration;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IDocumentStore<ServerTask, string> serverTaskStore;
    readonly IServerTaskCleaner serverTaskCleaner;
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> argoCDGatewayStore;
    readonly IReadOnlyDocumentStore<Space, string> spaceStore;
    readonly ILogger logger;
    
    public QueueArgoCDGatewayHealthCheckJob(IClock clock, IArgoCDGatewayHealthCheckConfiguration configuration, IServerTaskFactory serverTaskFactory, IDocumentStore<ServerTask, string> serverTaskStore, IServerTaskCleaner serverTaskCleaner, IBlockingThreadCoordinator blockingThreadCoordinator, IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> argoCDGatewayStore, IReadOnlyDocumentStore<Space, string> spaceStore, ILogger logger)
    {
        this.clock = clock;
        this.configuration = configuration;
        this.serverTaskFactory = serverTaskFactory;
        this.serverTaskStore = serverTaskStore;
        this.serverTaskCleaner = serverTaskCleaner;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.argoCDGatewayStore = argoCDGatewayStore;
        this.spaceStore = spaceStore;
        this.logger = logger;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // The next run is simply the current local time plus the configured interval, with no cron
        // alignment. For example, at 10:00 with a 5-minute interval the next run is 10:05, so the
        // schedule follows whenever the previous calculation happened.
        return clock.GetLocalTime().Add(configuration.HealthCheckTaskInterval);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        // Distinct collapses the gateways to their Spaces, so three gateways in one Space and one
        // gateway in another produce two tasks, not four.
        var spaceIds = await argoCDGatewayStore.Query().Select(g => g.SpaceId).Distinct().ToListAsync(cancellationToken);
        var spaces = await spaceStore.WithFullTableCache().Query().ToDictionaryAsync(s => s.Id, s => s, cancellationToken);

        foreach (var spaceId in spaceIds)
        {
            // The Dictionary indexer requires every gateway's SpaceId to be a Space key; a missing
            // key throws KeyNotFoundException and ends the run for every remaining Space.
            var space = spaces[spaceId.Value];
            if (space.TaskQueueStopped)
            {
                logger.Information(
                    "Skipping scheduled task {ScheduledTask} in Space {Space} ({SpaceId}) as the Space task queue is stopped.", nameof(QueueArgoCDGatewayHealthCheckJob),  space.Name, space.Id);
                continue;
            }
            
            var task = await serverTaskFactory.CheckAllArgoCDGatewaysHealth(spaceId, cancellationToken);
            await serverTaskStore
                .WithoutAuditing("We don't want to audit adding scheduled, periodic server tasks")
                .Add(task, cancellationToken);

            // Unlike the other jobs, cleanup runs after the add and its result is not checked, so
            // a task is queued whatever the cleanup state. The call is repeated with the same key
            // once per Space processed.
            await serverTaskCleaner.PerformCleanup("ArgoCDGatewayHealthCheck", cancellationToken);
        }
        
        // The pulse is unconditional: it is sent even when there are no gateways or every Space
        // was skipped.
        blockingThreadCoordinator.Pulse("ServerTaskQueue");
    }
}
