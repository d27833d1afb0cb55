using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// An AWS elastic container registry feed: its region and how it signs in (the credentials of the
/// machine, an access key with its secret key, or OIDC).
/// </summary>
public class AwsElasticContainerRegistryFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.AwsElasticContainerRegistry;

    public string? Region { get; set; }

    public bool UseMachineCredentials { get; set; }

    public string? AccessKey { get; set; }

    public SensitiveValue? SecretKey { get; set; }

    public EcrOidcFeedAuthentication? OidcAuthentication { get; set; }
}
