/*
 * Docker feed for Google Container Registry with optional OIDC authentication details, stored in
 * the inherited Json column as in the Azure feed. IsUsingOidcAuthentication is true exactly when
 * such details are present, so calling ChangeOidcDetails with null switches it back to false.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Docker
{
    public class GoogleContainerRegistryFeed : DockerFeed, IOidcFeedAuthentication
    {
        protected GoogleContainerRegistryFeed() : base(FeedType.GoogleContainerRegistry)
        { }

        public GoogleContainerRegistryFeed(SpaceId spaceId, FeedId id, string name, string slug) : base(FeedType.GoogleContainerRegistry, spaceId, id, name, slug)
        { }

        protected override string FeedTypeDescription => "Google Container Registry";

        [NotMapped]
        public GoogleOidcFeedAuthentication? OidcDetails { get => (GoogleOidcFeedAuthentication?)Json.OidcAuthentication; protected set => Json.OidcAuthentication = value; }

        [Newtonsoft.Json.JsonIgnore]
        IOidcFeedAuthenticationDetails? IOidcFeedAuthentication.OidcDetails => Json.OidcAuthentication;

        [NotMapped]
        public bool IsUsingOidcAuthentication => OidcDetails is not null;

        public void ChangeOidcDetails(GoogleOidcFeedAuthentication? oidcDetails)
        {
            OidcDetails = oidcDetails;
        }
    }
}
