/*
 * An immutable published message that names the space, the new project trigger and the creating
 * user. All three are set once in the constructor and all are marked Required, so none may be left
 * out.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources.Triggers.Events;

/// <summary>
/// Published after the trigger is stored; carries the acting user.
/// </summary>
[MessageContract]
public class ProjectTriggerCreatedEvent : IEvent
{
    public ProjectTriggerCreatedEvent(SpaceId spaceId, ProjectTriggerId projectTriggerId, UserId createdBy)
    {
        SpaceId = spaceId;
        ProjectTriggerId = projectTriggerId;
        CreatedBy = createdBy;
    }

    [Required]
    public SpaceId SpaceId { get; }

    [Required]
    public ProjectTriggerId ProjectTriggerId { get; }

    [Required]
    public UserId CreatedBy { get; }
}
