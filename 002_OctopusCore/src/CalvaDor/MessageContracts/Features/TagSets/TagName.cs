using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// Holds a tag name as a string, compared without regard to case.
/// </summary>
public class TagName : CaseInsensitiveStringTinyType
{
    public TagName(string value) : base(value)
    {
    }
}

public static class TagNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TagName? ToTagName(this string? value) => value == null ? null : new TagName(value);
}
