using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// An Azure container registry feed: a Docker feed that signs in with a username and password or,
/// without a username, through OIDC.
/// </summary>
public class AzureContainerRegistryFeedResource : DockerFeedResource
{
    public override FeedType FeedType => FeedType.AzureContainerRegistry;

    public AcrOidcFeedAuthentication? OidcAuthentication { get; set; }
}
