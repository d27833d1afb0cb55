using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// Holds a tag set name as a string, compared without regard to case; it is the first part of a
/// tag's canonical name.
/// </summary>
public class TagSetName : CaseInsensitiveStringTinyType
{
    public TagSetName(string value) : base(value)
    {
    }
}

public static class TagSetNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TagSetName? ToTagSetName(this string? value) => value == null ? null : new TagSetName(value);
}
