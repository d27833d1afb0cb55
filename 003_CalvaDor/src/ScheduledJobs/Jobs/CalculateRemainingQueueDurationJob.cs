/*
 * Every minute, estimates how long each queued server task still has to wait and stores that
 * estimate on the task. It sums the task slots of the cluster's execution-capable nodes and loads
 * all queued and executing tasks. Each task becomes a QueuedServerTask carrying its remaining run
 * time, and the whole list goes to the injected calculator. Results are read back from those same
 * QueuedServerTask objects and written only to queued tasks whose stored value changed.
 */
using System;
using System.Linq;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Orchestration.TaskQueue;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs;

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
        // Measured from the current UTC time, so the next run is one minute after this call.
        return clock.GetUtcTime().AddMinutes(1);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        // The queue is shared by every node, so the slots are those of all active nodes that
        // run tasks.
        var nodes = await clusterService.GetAllActiveExecutionCapableNodes(cancellationToken);
        // With no active nodes the sum is 0, and that cap is passed to the calculator unchanged.
        var taskCap = nodes.Sum(n => n.MaxConcurrentTasks);

        var queryExecutor = await serverTasks.GetQueryExecutorAsync(cancellationToken);
        var tasks = await queryExecutor.Query<ServerTask>()
            .Where(t => t.State == ServerTaskState.Queued || t.State == ServerTaskState.Executing)
            .ToListAsync(cancellationToken);

        // Read once so every executing task is measured against the same instant. A 300 s estimate
        // started 120 s ago counts 180 s, one started 400 s ago counts 0 rather than -100, and one
        // with no StartTime counts the full 300 s.
        var now = clock.GetUtcTime();
        // An executing task holds its slot for what is left of its estimate; a queued one for the
        // whole estimate.
        var queued = tasks.Select(t => (Task: t, Queued: new RemainingQueueDurationCalculator.QueuedServerTask(
                t.Id.ToServerTaskId()!,
                t.State == ServerTaskState.Executing && t.StartTime.HasValue
                    ? Math.Max(0, t.EstimatedDurationSeconds - (int)now.Subtract(t.StartTime.Value).TotalSeconds)
                    : t.EstimatedDurationSeconds,
                t.QueueTime)))
            .ToList();

        remainingQueueDurationCalculator.Calculate(taskCap, queued.Select(q => q.Queued).ToList());

        // Executing tasks only feed the calculation. Pairing each result with its ServerTask lets
        // it be written back without a lookup by id.
        foreach (var (task, queuedTask) in queued.Where(q => q.Task.State == ServerTaskState.Queued))
        {
            // Equal values are skipped, so an unchanged queue causes no store writes each minute.
            if (task.EstimatedRemainingQueueDurationSeconds == queuedTask.RemainingQueueTimeInSeconds)
                continue;
            task.EstimatedRemainingQueueDurationSeconds = queuedTask.RemainingQueueTimeInSeconds;
            await serverTasks.Update(task, cancellationToken);
        }
    }
}
