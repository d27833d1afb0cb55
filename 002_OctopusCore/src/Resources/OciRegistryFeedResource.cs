/*
 * Two feed resources that each fix their feed type by override; the OCI registry one adds an
 * optional URI, username and a password held as a SensitiveValue.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources
{
    public class OciRegistryFeedResource : FeedResource
    {
        public override FeedType FeedType => FeedType.OciRegistry;

        public string? FeedUri { get; set; }

        public string? Username { get; set; }

        public SensitiveValue? Password { get; set; }
    }

    public class OctopusProjectFeedResource : FeedResource
    {
        public override FeedType FeedType => FeedType.OctopusProject;
    }
}
