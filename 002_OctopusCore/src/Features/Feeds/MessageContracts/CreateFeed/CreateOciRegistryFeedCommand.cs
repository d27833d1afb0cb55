/*
 * Command message for creating an OCI registry feed: the base command carries space, name and feed
 * type, and this class adds the required registry address and optional username and password.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    [MessageContract]
    
    public class CreateOciRegistryFeedCommand : CreateFeedCommand, ICommand<CreateOciRegistryFeedCommand, CreateFeedResponse>
    {
        /// <summary>
        /// Used for JSON deserialization; FeedUri then stays null unless the payload sets it.
        /// </summary>
        [JsonConstructor]
        protected CreateOciRegistryFeedCommand()
        {
        }
        
        public CreateOciRegistryFeedCommand(SpaceId spaceId, string name, FeedType feedType, string feedUri) : base(spaceId, name, feedType)
        {
            FeedUri = feedUri;
        }

        [Required]
        [FeedUri]
        public string FeedUri { get; set;  }

        [Optional]
        public string? Username { get; set; }

        [Optional]
        public SensitiveValue? Password { get; set; }
    }
}
