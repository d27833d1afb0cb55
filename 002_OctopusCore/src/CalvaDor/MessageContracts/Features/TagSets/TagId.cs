using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// Holds the id of a tag as a string, compared without regard to case.
/// </summary>
public class TagId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public TagId(string value) : base(value)
    {
    }
}

public static class TagIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TagId? ToTagId(this string? value) => value == null ? null : new TagId(value);
}
