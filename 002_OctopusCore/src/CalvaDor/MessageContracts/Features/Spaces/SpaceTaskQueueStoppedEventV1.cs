using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Published when a space's task queue is stopped; the space is named by its slug.
/// </summary>
[MessageContract]
public class SpaceTaskQueueStoppedEventV1 : IEvent
{
    public SpaceTaskQueueStoppedEventV1(SpaceSlug spaceSlug)
    {
        SpaceSlug = spaceSlug;
    }

    [Required]
    public SpaceSlug SpaceSlug { get; }
}
