using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// Holds the id of a tag canonical as a string, compared without regard to case.
/// </summary>
public class TagCanonicalId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public TagCanonicalId(string value) : base(value)
    {
    }
}

public static class TagCanonicalIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TagCanonicalId? ToTagCanonicalId(this string? value) => value == null ? null : new TagCanonicalId(value);
}
