/*
 * Event announcing that a space changed. It has the same shape as SpaceDeletedEvent: one required,
 * read-only SpaceId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Spaces.Events;

[MessageContract]
public class SpaceModifiedEvent : IEvent
{
    public SpaceModifiedEvent(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; }
}
