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

    /// <summary>
    /// "TagSetName/TagName". Tag set names hold no "/", so the first one separates the parts
    /// (a tag name may hold more when its set allows them).
    /// </summary>
    public TagCanonicalName(TagSetName tagSetName, TagName tagName) : base(tagSetName.Value + "/" + tagName.Value)
    {
    }

    public TagSetName TagSetName => new(Value.Split('/', 2)[0]);

    public TagName TagName => new(Value.Split('/', 2) is [_, var name] ? name : "");
}

public static class TagCanonicalNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static TagCanonicalName? ToTagCanonicalName(this string? value) => value == null ? null : new TagCanonicalName(value);
}
