/*
 * Describes a request to modify an existing Helm feed, answered with a ModifyFeedResponse. The
 * base command takes the space, feed ID, name and feed type. This class adds the required URI and
 * an optional username and password.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed
{
    [MessageContract]
    public class ModifyHelmFeedCommand : ModifyFeedCommand, ICommand<ModifyHelmFeedCommand, ModifyFeedResponse>
    {
        /// <summary>
        /// This constructor has no JsonConstructor attribute, unlike the create commands. FeedUri
        /// stays null until the serializer sets it.
        /// </summary>
        protected ModifyHelmFeedCommand() //Needed for serialization
        {
        }
        
        public ModifyHelmFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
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
