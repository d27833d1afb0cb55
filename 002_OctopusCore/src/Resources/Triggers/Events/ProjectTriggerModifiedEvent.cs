/*
 * The same shape as the creation message, with the acting user under ModifiedBy. The space,
 * trigger and user are set once in the constructor, and each is marked Required.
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
public class ProjectTriggerModifiedEvent : IEvent
{
    public ProjectTriggerModifiedEvent(SpaceId spaceId, ProjectTriggerId projectTriggerId, UserId modifiedBy)
    {
        SpaceId = spaceId;
        ProjectTriggerId = projectTriggerId;
        ModifiedBy = modifiedBy;
    }

    [Required]
    public SpaceId SpaceId { get; }

    [Required]
    public ProjectTriggerId ProjectTriggerId { get; }

    [Required]
    public UserId ModifiedBy { get; }
}
