using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources.Spaces.Events;

/// <summary>
/// Carries the new space and the user who added it.
/// </summary>
[MessageContract]
public class SpaceAddedEvent : IEvent
{
    public SpaceAddedEvent(SpaceId spaceId, UserId performedBy)
    {
        SpaceId = spaceId;
        PerformedBy = performedBy;
    }

    [Required]
    public SpaceId SpaceId { get; }

    [Required]
    public UserId PerformedBy { get; }
}
