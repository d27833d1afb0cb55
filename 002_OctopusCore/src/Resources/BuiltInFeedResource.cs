using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Resources;

/// <summary>
/// The built-in package repository of a space: how long it keeps packages, and whether it syncs
/// with the repositories of other nodes.
/// </summary>
public class BuiltInFeedResource : FeedResource
{
    public override FeedType FeedType => FeedType.BuiltIn;

    public int? DeleteUnreleasedPackagesAfterDays { get; set; }

    public bool? DeletePackagesAssociatedWithReleases { get; set; }

    public bool IsBuiltInRepoSyncEnabled { get; set; }
}
