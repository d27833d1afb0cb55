/*
 * Describes a request to create an Artifactory generic feed, answered with a CreateFeedResponse.
 * The space, name and feed type go to the base command. This class adds the required URI and
 * repository, plus optional credentials and a layout regex, which the public constructor leaves
 * null.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    [MessageContract]
    public class CreateArtifactoryGenericFeedCommand : CreateFeedCommand, ICommand<CreateArtifactoryGenericFeedCommand, CreateFeedResponse>
    {
        /// <summary>
        /// Json.NET builds the object through this constructor and then fills the properties from
        /// the payload.
        /// </summary>
        [JsonConstructor] //Needed for serialization
        protected CreateArtifactoryGenericFeedCommand()
        {
        }
        
        public CreateArtifactoryGenericFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            string feedUri,
            string repository)
            : base(spaceId, name, feedType)
        {
            FeedUri = feedUri;
            Repository = repository;
        }
        
        [Required]
        [FeedUri]
        public string FeedUri { get; set; }
        
        [Required]
        public string Repository { get; set; }
        
        [Optional]
        public SensitiveValue? Password { get; set; }
        
        [Optional]
        public string? Username { get; set; }

        [Optional]
        public string? LayoutRegex { get; set; }
    }
}
