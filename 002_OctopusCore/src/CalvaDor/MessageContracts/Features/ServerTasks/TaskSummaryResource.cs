using System;
using System.Collections.Generic;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// A server task as the task list shows it: the task's own fields, its place in the queue and who
/// is responsible for its interruptions. InterruptionSummaries is null when none were supplied.
/// </summary>
public class TaskSummaryResource
{
    public ServerTaskId Id { get; set; } = default!;
    public string Name { get; set; } = default!;
    public string? Description { get; set; }
    public TaskState State { get; set; }
    public string? Completed { get; set; }
    public DateTimeOffset QueueTime { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? CompletedTime { get; set; }
    public string? Duration { get; set; }
    public int EstimatedRemainingQueueDurationSeconds { get; set; }
    public bool HasWarningsOrErrors { get; set; }
    public long QueuePlacement { get; set; }
    public List<InterruptionSummaryResource>? InterruptionSummaries { get; set; }
    public List<InterruptionType> PendingInterruptionTypes { get; set; } = new();
}

/// <summary>
/// Who is responsible for one interruption of a task, and whether the current user holds or may
/// take that responsibility.
/// </summary>
public class InterruptionSummaryResource
{
    public string InterruptionId { get; set; } = default!;
    public string? ResponsibleUserId { get; set; }
    public string? ResponsibleUser { get; set; }
    public bool CanTakeResponsibility { get; set; }
    public bool HasResponsibility { get; set; }
}
