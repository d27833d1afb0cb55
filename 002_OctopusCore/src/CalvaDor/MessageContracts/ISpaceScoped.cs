using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A message that acts inside one space, the one its SpaceId names.
/// </summary>
public interface ISpaceScoped
{
    SpaceId SpaceId { get; }
}
