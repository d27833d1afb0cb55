/*
 * Describes a request to modify an existing S3 feed, answered with a ModifyFeedResponse. The
 * public constructor sets only the machine-credentials flag. Access key, secret key and region are
 * optional and stay null unless set; unlike in the ECR create command, the region here is
 * optional.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed
{
    [MessageContract]
    public class ModifyS3FeedCommand : ModifyFeedCommand, ICommand<ModifyS3FeedCommand, ModifyFeedResponse>
    {
        protected ModifyS3FeedCommand() //Needed for serialization
        {
        }

        public ModifyS3FeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            CalvaDor.MessageContracts.Features.Feeds.FeedId id,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            bool useMachineCredentials)
            : base(spaceId, id, name, feedType)
        {
            UseMachineCredentials = useMachineCredentials;
        }

        /// <summary>
        /// As a non-nullable bool this reads false when a payload omits it.
        /// </summary>
        [Required]
        public bool UseMachineCredentials { get; set; }

        [Optional]
        public string? AccessKey { get; set; }

        [Optional]
        public SensitiveValue? SecretKey { get; set; }

        [Optional]
        public string? Region { get; set; }
    }
}
