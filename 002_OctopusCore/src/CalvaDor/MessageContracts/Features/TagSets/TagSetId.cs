using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// Holds the id of a tag set as a string, compared without regard to case.
/// </summary>
public class TagSetId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public TagSetId(string value) : base(value)
    {
    }
}

public static class TagSetIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TagSetId? ToTagSetId(this string? value) => value == null ? null : new TagSetId(value);
}
