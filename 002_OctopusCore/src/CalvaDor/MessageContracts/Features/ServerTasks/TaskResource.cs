/*
 * Carries a server task's fields as plain settable properties with no behaviour of their own,
 * apart from one flag worked out from the pending interruption list.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// A server task as the API returns it: what it is, when it was queued, started and finished,
/// its state, its arguments and the interruptions waiting on it.
/// </summary>
public class TaskResource : Resource
{
    /// <summary>
    /// Starts as null despite the non-nullable type, so whoever builds the resource must set it.
    /// </summary>
    public string Name { get; set; } = default!;

    public string? Description { get; set; }

    public SpaceId? SpaceId { get; set; }

    public ProjectId? ProjectId { get; set; }

    public TaskState State { get; set; }

    public string? Completed { get; set; }

    public DateTimeOffset QueueTime { get; set; }

    public DateTimeOffset? QueueTimeExpiry { get; set; }

    public DateTimeOffset? StartTime { get; set; }

    public DateTimeOffset? CompletedTime { get; set; }

    /// <summary>
    /// Unlike the other times here, this is a DateTime with no offset.
    /// </summary>
    public DateTime? LastUpdatedTime { get; set; }

    public string? Duration { get; set; }

    public int EstimatedRemainingQueueDurationSeconds { get; set; }

    public string? ErrorMessage { get; set; }

    public bool HasWarningsOrErrors { get; set; }

    public bool CanRerun { get; set; }

    public bool HasBeenPickedUpByProcessor { get; set; }

    public string? ServerNode { get; set; }

    /// <summary>
    /// Both collections start empty, so readers can count or enumerate them without a null check
    /// unless a caller assigns null.
    /// </summary>
    public Dictionary<string, object> Arguments { get; set; } = new();

    public List<InterruptionType> PendingInterruptionTypes { get; set; } = new();

    /// <summary>
    /// Worked out again on each read, so it always matches the list; an empty list gives false.
    /// </summary>
    public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
