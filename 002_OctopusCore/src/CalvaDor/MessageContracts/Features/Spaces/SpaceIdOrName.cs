using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Holds either the id or the name of a space as a string, compared without regard to case.
/// </summary>
public class SpaceIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public SpaceIdOrName(string value) : base(value)
    {
    }
}
