using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// A NuGet feed as the API carries it.
/// </summary>
public class NuGetFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.NuGet;

    public string FeedUri { get; set; } = default!;

    public bool EnhancedMode { get; set; }

    public string? Username { get; set; }

    public SensitiveValue? Password { get; set; }
}
