using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// A Docker registry feed as the API carries it. The container registry feeds of Azure and Google
/// are Docker feeds that name their own feed type.
/// </summary>
public class DockerFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.Docker;

    public string? ApiVersion { get; set; }

    public string FeedUri { get; set; } = default!;

    public string? RegistryPath { get; set; }

    public string? Username { get; set; }

    public SensitiveValue? Password { get; set; }
}
