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

    /// <summary>
    /// A canonical id is the tag set's id, "/" and the tag's own id ("TagSets-1/Tags-2"), so the
    /// tag set's id is the part before the first "/" (the whole value when there is none).
    /// </summary>
    public TagSetId TagSetId
    {
        get
        {
            var separator = Value.IndexOf('/');
            return new TagSetId(separator < 0 ? Value : Value[..separator]);
        }
    }

    /// <summary>
    /// The tag's own id: the part after the first "/" (the whole value when there is none).
    /// </summary>
    public TagId TagId
    {
        get
        {
            var separator = Value.IndexOf('/');
            return new TagId(separator < 0 ? Value : Value[(separator + 1)..]);
        }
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
