using System;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Orchestration.TaskQueue;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs;

/// <summary>
/// Scheduled once per cluster to run again a minute after each schedule check.
/// </summary>
public class CalculateRemainingQueueDurationJob : IOnePerClusterJob
{
    readonly IClock clock;
    readonly IDocumentStore<ServerTask,string> serverTasks;
    readonly IOctopusClusterService clusterService;
    readonly IRemainingQueueDurationCalculator remainingQueueDurationCalculator;

    public CalculateRemainingQueueDurationJob(
        IClock clock,
        IDocumentStore<ServerTask, string> serverTasks,
        IOctopusClusterService clusterService,
        IRemainingQueueDurationCalculator remainingQueueDurationCalculator)
    {
        this.clock = clock;
        this.serverTasks = serverTasks;
        this.clusterService = clusterService;
        this.remainingQueueDurationCalculator = remainingQueueDurationCalculator;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // Uses UTC so the one-minute interval is unaffected by local clock changes.
        return clock.GetUtcTime().AddMinutes(1);
    }
}
