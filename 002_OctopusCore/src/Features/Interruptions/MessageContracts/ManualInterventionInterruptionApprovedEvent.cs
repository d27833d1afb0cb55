/*
 * Defines an immutable event for an approved manual intervention interruption, with exactly the
 * same fields as the aborted event: task, space, interruption, the responsible user's id, names
 * and email, completion time and notes. The constructor is the only place values are assigned.
 * Through IHaveServerTaskId and IHaveSpaceId, the task and space ids can be read without knowing
 * this concrete type.
 */
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

public class ManualInterventionInterruptionApprovedEvent : IEvent, IHaveServerTaskId, IHaveSpaceId
{
    public ManualInterventionInterruptionApprovedEvent(ServerTaskId serverTaskId, SpaceId spaceId, InterruptionId interruptionId, UserId responsibleUserId, string username, string userDisplayName, string userEmailAddress, DateTimeOffset interruptionCompletedAt, string notes)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        InterruptionId = interruptionId;
        ResponsibleUserId = responsibleUserId;
        Username = username;
        UserDisplayName = userDisplayName;
        UserEmailAddress = userEmailAddress;
        InterruptionCompletedAt = interruptionCompletedAt;
        Notes = notes;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public InterruptionId InterruptionId { get; }
    public UserId ResponsibleUserId { get; }
    public string Username { get; }
    public string UserDisplayName { get; }
    public string UserEmailAddress { get; }
    /// <summary>
    /// Notes are passed through as given, so they may be null or empty.
    /// </summary>
    public DateTimeOffset InterruptionCompletedAt { get; }
    public string Notes { get; }
}
