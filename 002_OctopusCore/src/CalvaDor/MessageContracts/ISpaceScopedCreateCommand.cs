using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A create command acting inside one space, which carries both the space id that scopes it and
/// the space's id or name as the caller gave it.
/// </summary>
public interface ISpaceScopedCreateCommand : ISpaceScoped
{
    SpaceIdOrName SpaceIdOrName { get; }
}
