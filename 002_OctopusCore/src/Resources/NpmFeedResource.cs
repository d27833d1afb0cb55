using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// An npm registry feed as the API carries it.
/// </summary>
public class NpmFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.Npm;

    public string FeedUri { get; set; } = default!;

    public string? Username { get; set; }

    public SensitiveValue? Password { get; set; }
}
