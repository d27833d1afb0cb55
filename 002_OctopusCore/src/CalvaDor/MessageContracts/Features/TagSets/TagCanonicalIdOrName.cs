using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// Holds either the id or the name of a tag canonical as a string, compared without regard to case.
/// </summary>
public class TagCanonicalIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public TagCanonicalIdOrName(string value) : base(value)
    {
    }
}

public static class TagCanonicalIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TagCanonicalIdOrName? ToTagCanonicalIdOrName(this string? value) => value == null ? null : new TagCanonicalIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static TagCanonicalIdOrName? ToTagCanonicalIdOrName(this TagCanonicalId? value) => value == null ? null : new TagCanonicalIdOrName(value.Value);
}
