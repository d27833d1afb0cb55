/*
 * Flattens a task, together with its queue placement and interruption summaries, into a single
 * TaskSummaryResource. The task fields are read from source.Task, while the queue placement and
 * interruption summaries come from the wrapper itself.
 */
using System.Linq;
using Octopus.Core.Features.ServerTasks.Bff;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Mapping.Mappings.ServerTaskMappings;

public static class TaskResourceWithQueuePlacementAndInterruptionSummaryExtensionMethods
{
    public static TaskSummaryResource ToTaskSummaryResource(this TaskResourceWithQueuePlacementAndInterruptionSummary source)
    {
        // source.Task must be non-null, since every task field below is read through it.
        var taskResource = source.Task;
        // The null-conditional keeps a missing interruption list as null on the resource rather
        // than turning it into an empty list. Each summary's Id becomes InterruptionId.
        var interruptionSummaries = source.InterruptionSummaries?
            .Select(rs => new InterruptionSummaryResource
            {
                InterruptionId = rs.Id,
                ResponsibleUserId = rs.ResponsibleUserId,
                ResponsibleUser = rs.ResponsibleUser,
                CanTakeResponsibility = rs.CanTakeResponsibility,
                HasResponsibility = rs.HasResponsibility
            })
            .ToList();

        return new TaskSummaryResource
        {
            Id = taskResource.Id.ToServerTaskId(),
            Name = taskResource.Name,
            Description = taskResource.Description,
            State = taskResource.State,
            Completed = TaskCompletionStatus.Generate(taskResource.CompletedTime, taskResource.State),
            QueueTime = taskResource.QueueTime,
            StartTime = taskResource.StartTime,
            CompletedTime = taskResource.CompletedTime,
            Duration = taskResource.Duration,
            EstimatedRemainingQueueDurationSeconds = taskResource.EstimatedRemainingQueueDurationSeconds,
            HasWarningsOrErrors = taskResource.HasWarningsOrErrors,
            QueuePlacement = source.QueuePlacement,
            InterruptionSummaries = interruptionSummaries,
            PendingInterruptionTypes = taskResource.PendingInterruptionTypes
        };
    }
}
