using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// A route's space identifier, which may be either a space's slug or its id; the caller decides
/// which to try first.
/// </summary>
public class SpaceIdOrSlug : CaseInsensitiveStringTinyType
{
    public SpaceIdOrSlug(string value) : base(value)
    {
    }
}
