using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Published when a space's slug changes; carries the slug it had and the slug it has now.
/// </summary>
[MessageContract]
public class SpaceSlugChangedEventV1 : IEvent
{
    public SpaceSlugChangedEventV1(SpaceSlug oldSlug, SpaceSlug newSlug)
    {
        OldSlug = oldSlug;
        NewSlug = newSlug;
    }

    [Required]
    public SpaceSlug OldSlug { get; }
    [Required]
    public SpaceSlug NewSlug { get; }
}
