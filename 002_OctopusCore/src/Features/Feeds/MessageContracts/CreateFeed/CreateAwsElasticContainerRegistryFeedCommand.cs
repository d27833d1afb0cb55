/*
 * Describes a request to create an AWS Elastic Container Registry feed, answered with a
 * CreateFeedResponse. The public constructor sets the required region and machine-credentials
 * flag. The access key, secret key and OIDC details are optional and stay null unless set, as
 * Json.NET may do after using the protected constructor.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    [MessageContract]
    public class CreateAwsElasticContainerRegistryFeedCommand : CreateFeedCommand, ICommand<CreateAwsElasticContainerRegistryFeedCommand, CreateFeedResponse>
    {
        [JsonConstructor] //Needed for serialization
        protected CreateAwsElasticContainerRegistryFeedCommand()
        {
        }
        
        public CreateAwsElasticContainerRegistryFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            string region,
            bool useMachineCredentials)
            : base(spaceId, name, feedType)
        {
            Region = region;
            UseMachineCredentials = useMachineCredentials;
        }

        [Required]
        public string Region { get; set; }
        
        [Optional]
        public string? AccessKey { get; set; }

        [Optional]
        public SensitiveValue? SecretKey { get; set; }

        [Optional]
        public EcrOidcFeedAuthentication? OidcAuthentication { get; set; }
        
        /// <summary>
        /// As a non-nullable bool this holds false whenever it is not set, so it can never be
        /// absent.
        /// </summary>
        [Required]
        public bool UseMachineCredentials { get; set; }
    }
}
