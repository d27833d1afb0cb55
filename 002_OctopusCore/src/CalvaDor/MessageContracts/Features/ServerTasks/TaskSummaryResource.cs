using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// A server task as the task list shows it: what it is, where it stands and how long it has taken,
/// its place in the queue, and who is responsible for its interruptions. InterruptionSummaries is
/// null when none were supplied, which is not the same as an empty list.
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
