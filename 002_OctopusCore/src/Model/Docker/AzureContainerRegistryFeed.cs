/*
 * Docker feed for Azure Container Registry that adds optional OIDC authentication details. The
 * details live in the inherited Json column, typed as the interface. The public OidcDetails
 * property casts them to AcrOidcFeedAuthentication, and the explicit interface property returns
 * them uncast. ChangeOidcDetails replaces them, and passing null removes them.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Docker
{
    public class AzureContainerRegistryFeed : DockerFeed, IOidcFeedAuthentication
    {
        protected AzureContainerRegistryFeed() : base(FeedType.AzureContainerRegistry)
        { }

        public AzureContainerRegistryFeed(SpaceId spaceId, FeedId id, string name, string slug) : base(FeedType.AzureContainerRegistry, spaceId, id, name, slug)
        { }

        protected override string FeedTypeDescription => "Azure Container Registry";

        [NotMapped]
        public AcrOidcFeedAuthentication? OidcDetails { get => (AcrOidcFeedAuthentication?)Json.OidcAuthentication; protected set => Json.OidcAuthentication = value; }

        [JsonIgnore]
        IOidcFeedAuthenticationDetails? IOidcFeedAuthentication.OidcDetails => Json.OidcAuthentication;

        public void ChangeOidcDetails(AcrOidcFeedAuthentication? oidcDetails)
        {
            OidcDetails = oidcDetails;
        }
    }
}
