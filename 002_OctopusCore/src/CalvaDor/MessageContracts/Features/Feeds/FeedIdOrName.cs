using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Feeds;

/// <summary>
/// Holds either the id or the name of a feed as a string, compared without regard to case.
/// </summary>
public class FeedIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public FeedIdOrName(string value) : base(value)
    {
    }
}

public static class FeedIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static FeedIdOrName? ToFeedIdOrName(this string? value) => value == null ? null : new FeedIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static FeedIdOrName? ToFeedIdOrName(this FeedId? value) => value == null ? null : new FeedIdOrName(value.Value);
}
