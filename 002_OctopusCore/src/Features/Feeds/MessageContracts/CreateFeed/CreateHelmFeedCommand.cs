/*
 * Describes a request to create a Helm feed, answered with a CreateFeedResponse. The public
 * constructor sets only the required feed URI. Username and password are optional and stay null
 * unless set, as Json.NET may do after calling the protected constructor.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    [MessageContract]
    public class CreateHelmFeedCommand : CreateFeedCommand, ICommand<CreateHelmFeedCommand, CreateFeedResponse>
    {
        [JsonConstructor] //Needed for serialization
        protected CreateHelmFeedCommand()
        {
        }
        
        public CreateHelmFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            string feedUri)
            : base(spaceId, name, feedType)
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
