/*
 * Docker feed resource that reports the Google Container Registry feed type and adds optional
 * Google OIDC authentication.
 */
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources
{
    public class GoogleContainerRegistryFeedResource : DockerFeedResource
    {
        public override FeedType FeedType => FeedType.GoogleContainerRegistry;
        public GoogleOidcFeedAuthentication? OidcAuthentication { get; set; }
    }
}
