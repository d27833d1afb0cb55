/*
 * Describes a request to modify an existing OCI registry feed, answered with a ModifyFeedResponse.
 * It has the same shape as the Helm modify command: a required feed URI set by the public
 * constructor, and an optional username and password left null unless supplied.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed
{
    [MessageContract]
    public class ModifyOciRegistryFeedCommand : ModifyFeedCommand, ICommand<ModifyOciRegistryFeedCommand, ModifyFeedResponse>
    {
        protected ModifyOciRegistryFeedCommand() //Needed for serialization
        {
        }
        
        public ModifyOciRegistryFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            CalvaDor.MessageContracts.Features.Feeds.FeedId id,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            string feedUri)
            : base(spaceId, id, name, feedType)
        {
            FeedUri = feedUri;
        }

        [Required]
        [FeedUri]
        public string FeedUri { get; set; }

        [Optional]
        public string? Username { get; set; }

        [Optional]
        public SensitiveValue? Password { get; set; }
    }
}
