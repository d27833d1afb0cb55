using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// A resource that represents a Helm feed
/// </summary>
public class HelmFeedResource : FeedResource
{
    /// <summary>
    /// Computed from the class with no setter, so the feed type cannot differ between instances.
    /// </summary>
    public override FeedType FeedType => FeedType.Helm;

    /// <summary>
    /// A URL pointing to a valid Helm repository
    /// </summary>
    public string FeedUri { get; set; } = default!;

    /// <summary>
    /// The username used to connect to the feed.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// The password used to connect to the feed.
    /// </summary>
    public SensitiveValue? Password { get; set; }
}
