using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Feeds;

/// <summary>
/// Holds a feed name as a string, compared without regard to case.
/// </summary>
public class FeedName : CaseInsensitiveStringTinyType
{
    public FeedName(string value) : base(value)
    {
    }
}

public static class FeedNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static FeedName? ToFeedName(this string? value) => value == null ? null : new FeedName(value);
}
