using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Model.GcsStorage;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// A Google Cloud Storage feed: its project and how it signs in (a service account key or OIDC).
/// </summary>
public class GcsStorageFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.GcsStorage;

    public string? Project { get; set; }

    public bool UseServiceAccountKey { get; set; }

    public SensitiveValue? ServiceAccountJsonKey { get; set; }

    public GcsOidcFeedAuthentication? OidcAuthentication { get; set; }
}
