using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// A GitHub releases feed as the API carries it.
/// </summary>
public class GitHubFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.GitHub;

    public string FeedUri { get; set; } = default!;

    public string? Username { get; set; }

    public SensitiveValue? Password { get; set; }
}
