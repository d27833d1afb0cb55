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

    /// <summary>
    /// A tag name for a set that does or does not allow "/" in its tag names; a "/" where the set
    /// allows none would make the canonical name "TagSetName/TagName" read wrongly.
    /// </summary>
    public static TagName ToTagName(this string value, bool allowSlashes)
    {
        if (!allowSlashes && value.Contains('/'))
            throw new ArgumentException($"The tag name '{value}' cannot contain '/'.", nameof(value));
        return new TagName(value);
    }
}
