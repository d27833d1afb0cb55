using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// An Artifactory generic repository feed: the repository and the layout regex that finds package
/// ids and versions in its paths.
/// </summary>
public class ArtifactoryGenericFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.ArtifactoryGeneric;

    public string FeedUri { get; set; } = default!;

    public string Repository { get; set; } = default!;

    public string? LayoutRegex { get; set; }

    public string? Username { get; set; }

    public SensitiveValue? Password { get; set; }
}
