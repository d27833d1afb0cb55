/*
 * Carries one server task's status for an ephemeral environment as an immutable positional record
 * with value equality.
 */
using System;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

/// <summary>
/// Created always holds a value, while the four timing fields are nullable and may be absent.
/// </summary>
public record EphemeralEnvironmentTaskStatusResource(
    TaskType TaskType,
    DateTimeOffset Created,
    DeploymentTaskDetails DeploymentTaskDetails,
    RunbookRunTaskDetails RunbookRunTaskDetails,
    bool HasPendingInterruptions,
    bool HasWarningsOrErrors,
    bool IsCompleted,
    DateTimeOffset? LastUpdatedTime,
    DateTimeOffset? StartTime,
    DateTimeOffset? QueueTime,
    DateTimeOffset? QueueTimeExpiry,
    string Duration,
    string ErrorMessage,
    TaskState State);
