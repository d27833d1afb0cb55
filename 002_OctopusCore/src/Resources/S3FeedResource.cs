/*
 * Feed resource whose FeedType is fixed to S3. It holds a flag for machine credentials, an access
 * key, the secret key as a sensitive value, and a region.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources
{
    public class S3FeedResource : FeedResource
    {
        public override FeedType FeedType => FeedType.S3;

        public bool UseMachineCredentials { get; set; }
        public string AccessKey { get; set; }
        public SensitiveValue SecretKey { get; set; }
        public string Region { get; set; }
    }
}
