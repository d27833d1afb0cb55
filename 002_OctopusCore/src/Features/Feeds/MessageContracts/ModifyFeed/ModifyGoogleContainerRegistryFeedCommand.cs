/*
 * Describes a request to modify an existing Google Container Registry feed, identified by space
 * and feed ID. Both constructors defer to ModifyDockerFeedCommand, which holds the Docker
 * settings. This class adds only the optional OIDC block it shares with the create command, and
 * its ICommand declaration names CreateFeedResponse as the response.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed
{
    [MessageContract]
    public class ModifyGoogleContainerRegistryFeedCommand : ModifyDockerFeedCommand, ICommand<ModifyGoogleContainerRegistryFeedCommand, CreateFeedResponse>
    {
        [JsonConstructor] //Needed for serialization
        protected ModifyGoogleContainerRegistryFeedCommand()
        {
        }
        
        public ModifyGoogleContainerRegistryFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            CalvaDor.MessageContracts.Features.Feeds.FeedId id,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            int downloadAttempts,
            int downloadRetryBackoffSeconds,
            string feedUri) : base(spaceId, id, name, feedType, downloadAttempts, downloadRetryBackoffSeconds, feedUri)
        {
        }
        
        [Optional]
        public GoogleOidcFeedAuthentication? OidcAuthentication { get; set; }
    }
}
