using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Maven;
using Octopus.Core.Model.NuGet;

namespace Octopus.Core.Packages;

public static class FeedUriForAcquisitionExtensionMethods
{
    /// <summary>
    /// The address packages are acquired from: the URI of a feed that has one, null for a feed that
    /// has none (the built-in feed, or a registry whose address comes with its credentials).
    /// </summary>
    public static string? GetFeedUriForAcquisition(this IFeed feed)
    {
        return feed switch
        {
            IFeedWithUri feedWithUri => feedWithUri.FeedUri,
            IContainerRegistryFeed containerRegistryFeed => containerRegistryFeed.FeedUri,
            MavenFeed mavenFeed => mavenFeed.FeedUri,
            _ => null
        };
    }
}
