using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Feeds;

/// <summary>
/// Holds the id of a feed as a string, compared without regard to case.
/// </summary>
public class FeedId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public FeedId(string value) : base(value)
    {
    }
}

public static class FeedIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static FeedId? ToFeedId(this string? value) => value == null ? null : new FeedId(value);
}
