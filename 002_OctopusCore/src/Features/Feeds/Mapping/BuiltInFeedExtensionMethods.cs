/*
 * Maps the built-in package repository feed to its resource, including its retention settings and
 * repository sync flag, and adds push links on top of the standard feed links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Resources;
using Octopus.Core.Routes;

namespace Octopus.Core.Features.Feeds.Mapping
{
    /// <summary>
    /// Provides extension methods to support the mapping of <see cref="BuiltInFeed"/>
    /// to and from the corresponding resource.
    /// </summary>
    /// <seealso cref="FeedResource"/>
    internal static class BuiltInFeedExtensionMethods
    {
        public static BuiltInFeedResource ToBuiltInFeedResource(this Octopus.Core.Model.Feeds.BuiltInFeed source)
        {
            var metadata = source.GetMetadata();
            
            var target = new BuiltInFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource

                // BuiltInFeedResource
                DeleteUnreleasedPackagesAfterDays = source.DeleteUnreleasedPackagesAfterDays,
                DeletePackagesAssociatedWithReleases = source.DeletePackagesAssociatedWithReleases,
                IsBuiltInRepoSyncEnabled = source.IsBuiltInRepoSyncEnabled,
                Name = source.Name,
                PackageAcquisitionLocationOptions =  source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
                Slug = source.Slug,
                SpaceId = source.SpaceId,

                 // Document Metadata
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            // Routes are scoped to the feed's own space, so the push links point into the same
            // space as the feed.
            var spaceScopedApiRoutes = Route.Api.ForSpace(source.SpaceId);

            // Must run before the two Add calls: MapLinks assigns a fresh collection to
            // target.Links, which would discard any links added earlier.
            FeedLinksMapper.MapLinks(source, target);
            // NuGetPush targets the built-in feed's push route and ApiPush the package upload
            // route, both for this space.
            target.Links.Add("NuGetPush", spaceScopedApiRoutes.BuiltInFeed.Push);
            target.Links.Add("ApiPush", spaceScopedApiRoutes.Packages.Upload);

            return target;
        }
    }
}
