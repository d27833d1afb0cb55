using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Published when a space's task queue is started; the space is named by its slug.
/// </summary>
[MessageContract]
public class SpaceTaskQueueStartedEventV1 : IEvent
{
    public SpaceTaskQueueStartedEventV1(SpaceSlug spaceSlug)
    {
        SpaceSlug = spaceSlug;
    }

    [Required]
    public SpaceSlug SpaceSlug { get; }
}
