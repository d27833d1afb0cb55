/*
 * Weekly, deletes finished bulk deployment server tasks queued more than 90 days ago, together
 * with the bulk deployment document each one owns. Finished tasks named "BulkDeployment" are
 * loaded, then filtered by age in memory. Each task's bulk deployment id is read from its
 * arguments through the task registrations, and then the document and the task are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects.BulkDeployment;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs;

/// <summary>
/// This job is responsible for removing bulk deployment tasks and their associated bulk deployment documents.
/// </summary>
public class CleanupBulkDeploymentTasks : IOnePerClusterJob
{
    readonly IClock clock;
    readonly IServerTaskRegistrations serverTaskRegistrations;
    readonly IDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentStore;
    readonly IDocumentStore<ServerTask, string> serverTaskStore;
    public CleanupBulkDeploymentTasks(IClock clock, IServerTaskRegistrations serverTaskRegistrations, IDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentStore, IDocumentStore<ServerTask, string> serverTaskStore)
    {
        this.clock = clock;
        this.serverTaskRegistrations = serverTaskRegistrations;
        this.bulkDeploymentStore = bulkDeploymentStore;
        this.serverTaskStore = serverTaskStore;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // Standard cron fields (minute 12, hour 0, weekday 2), so the job runs at 00:12 local time
        // each Tuesday.
        return CronExpressionParser.Parse("12 0 * * 2").GetNextOccurrence(clock.GetLocalTime().DateTime);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        var bulkDeploymentTasks = await serverTaskStore
            .Query()
            .Where(x => x.Name == "BulkDeployment")
            .Where(x => x.State == ServerTaskState.Canceled || x.State == ServerTaskState.Failed || x.State == ServerTaskState.Success || x.State == ServerTaskState.TimedOut)
            .ToListAsync(cancellationToken);

        var retentionPeriodThreshold = TimeSpan.FromDays(90);
        var utcNow = clock.GetUtcTime();
        // The age test is strict and uses QueueTime: a task queued 91 days ago is removed, one
        // queued exactly 90 days ago is not.
        var bulkDeploymentTasksToDelete = bulkDeploymentTasks
            .Where(x => utcNow - x.QueueTime > retentionPeriodThreshold)
            .ToList();
        
        foreach (var bulkDeploymentTask in bulkDeploymentTasksToDelete)
        {
            var bulkDeploymentId = GetBulkDeploymentIdFromServerTask(bulkDeploymentTask);
            BulkDeployment? bulkDeployment = null;
            try
            {
                bulkDeployment = await bulkDeploymentStore.GetAsync(bulkDeploymentId, cancellationToken);
            }
            catch (EntityNotFoundException)
            {
                // The document is already gone; the task is still removed below.
            }
            // The document is removed only while its TaskId still points at this task, so a
            // document tied to a different task stays.
            if (bulkDeployment != null && bulkDeploymentTask.Id.ToServerTaskId() == bulkDeployment.TaskId)
            {
                await bulkDeploymentStore.Remove(bulkDeployment, cancellationToken, true);
            }
            // The task goes after its document. If removing the document throws, the loop stops
            // with the task still stored, and a later run finds it again.
            await serverTaskStore.Remove(bulkDeploymentTask, cancellationToken, true);
        }
    }

    BulkDeploymentId GetBulkDeploymentIdFromServerTask(ServerTask serverTask)
    {
        // Assumes the registered arguments are BulkDeploymentTaskArguments; any other type makes
        // the cast throw and ends the run.
        return ((BulkDeploymentTaskArguments)serverTaskRegistrations.GetControllerAndArgumentsForTask(serverTask).Item2)
            .BulkDeploymentId
            .ToBulkDeploymentId();
    }
}
