using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// A Maven repository feed as the API carries it.
/// </summary>
public class MavenFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.Maven;

    public string FeedUri { get; set; } = default!;

    public string? Username { get; set; }

    public SensitiveValue? Password { get; set; }
}
