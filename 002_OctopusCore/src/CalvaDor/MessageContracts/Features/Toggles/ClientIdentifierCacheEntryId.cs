using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Toggles;

/// <summary>
/// Holds the id of a client identifier cache entry as a string, compared without regard to case.
/// </summary>
public class ClientIdentifierCacheEntryId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ClientIdentifierCacheEntryId(string value) : base(value)
    {
    }
}
