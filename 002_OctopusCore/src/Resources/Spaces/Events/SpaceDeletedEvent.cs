/*
 * Event announcing a space's deletion. It carries only the required SpaceId, set once in the
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Spaces.Events;

[MessageContract]
public class SpaceDeletedEvent : IEvent
{
    public SpaceDeletedEvent(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; }
}
