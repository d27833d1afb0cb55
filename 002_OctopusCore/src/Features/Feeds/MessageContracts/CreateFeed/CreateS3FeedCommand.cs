using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Packages;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    /// <summary>
    /// Command to create an S3 feed. AccessKey, SecretKey and Region are marked optional here even
    /// though the comments tie them to UseMachineCredentials being false.
    /// </summary>
    [MessageContract]
    public class CreateS3FeedCommand : CreateFeedCommand, ICommand<CreateS3FeedCommand, CreateFeedResponse>
    {          
        /// <summary>
        /// Used by Json.NET; UseMachineCredentials is false until deserialized, since a bool
        /// defaults to false.
        /// </summary>
        [JsonConstructor]
        protected CreateS3FeedCommand()
        {
        }
        
        /// <summary>
        /// Keys and region are not constructor arguments and must be set afterwards when machine
        /// credentials are not used.
        /// </summary>
        public CreateS3FeedCommand(SpaceId spaceId, string name, FeedType feedType, bool useMachineCredentials) : base(spaceId, name, feedType)
        {
            UseMachineCredentials = useMachineCredentials;
        }

        /// <summary>
        /// Specifies whether the credentials to be used should be the global ones stored centrally
        /// in this Octopus instance, or the ones stored within the Tentacle on the machines
        /// that are performing this package acquistion.
        /// </summary>
        [Required]
        public bool UseMachineCredentials { get; set; }

        /// <summary>
        /// The access key (username) to use when authenticating to S3.
        /// Only used when UseMachineCredentials is false.
        /// </summary>
        [Optional]
        public string AccessKey { get; set; }

        /// <summary>
        /// The secret key (password) to use when authenticating to S3. 
        /// Only used when UseMachineCredentials is false.
        /// </summary>
        [Optional]
        public SensitiveValue SecretKey { get; set; }

        /// <summary>
        /// The region to use. This is required when UseMachineCredentials is false.
        /// </summary>
        [Optional]
        public string Region { get; set; }
    }
}
