using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// Holds a tag canonical name as a string, compared without regard to case.
/// </summary>
public class TagCanonicalName : CaseInsensitiveStringTinyType
{
    public TagCanonicalName(string value) : base(value)
    {
    }
}

public static class TagCanonicalNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TagCanonicalName? ToTagCanonicalName(this string? value) => value == null ? null : new TagCanonicalName(value);
}
