using System.Diagnostics.CodeAnalysis;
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

public static class ClientIdentifierCacheEntryIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ClientIdentifierCacheEntryId? ToClientIdentifierCacheEntryId(this string? value) => value == null ? null : new ClientIdentifierCacheEntryId(value);
}
