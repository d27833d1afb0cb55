/*
 * Immutable snapshot of a server task's progress: creation and optional timestamps, completion and
 * warning flags, a duration string, an optional error, the task state and any pending
 * interruptions.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts
{
    public record TaskStatus(
        DateTimeOffset Created,
        bool HasWarningsOrErrors,
        bool IsCompleted,
        DateTimeOffset? LastUpdatedTime,
        DateTimeOffset? StartTime,
        DateTimeOffset? CompletedTime,
        DateTimeOffset? QueueTime,
        DateTimeOffset? QueueTimeExpiry,
        string Duration,
        string? ErrorMessage,
        TaskState State,
        List<InterruptionType> PendingInterruptionTypes)
    {
        /// <summary>
        /// Recomputed from the list's count on every read, so items added to the mutable list later
        /// change the result; an empty list gives false.
        /// </summary>
        public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;
    }
}
