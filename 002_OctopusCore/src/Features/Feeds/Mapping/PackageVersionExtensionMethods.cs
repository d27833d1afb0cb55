/*
 * Turns a package version into its API resource for a given feed, with a link back to that feed.
 * Versions in the built-in feed also get links to the package itself, to all versions of the
 * package and to its raw content.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Packages;
using Octopus.Core.Packages;
using Octopus.Core.Resources.Feeds;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Feeds.Mapping;

public static class PackageVersionExtensionMethods
{
    public static PackageVersionResource ToPackageVersionResource(this PackageVersion model, Model.Feeds.Feed feed)
    {
        // A null OriginalString is sent as "unknown". Published is kept only when its year is
        // after 1800. A null value becomes its default, which fails this check and is also sent as
        // null.
        var resource = new PackageVersionResource
        {
            Version = model.Version.OriginalString ?? "unknown",
            SizeBytes = model.SizeBytes,
            Published = model.Published.GetValueOrDefault().Year > 1800 ? model.Published : null,
            Title = model.Title,
            FeedId = feed.Id,
            Id = PackageResourceHelper.GetResourceId(feed.FeedType, feed.Id, model.PackageId, model.Version),
            PackageId = model.PackageId,
            ReleaseNotes = model.ReleaseNotes,
            Links = new CalvaDor.MessageContracts.LinkCollection().Add(
                "Feed",
                UrlTemplate.Resolve(Route.Api.ForSpace(feed.SpaceId).Feeds.Get, new { id = feed.Id }, false))
        };

        // Only built-in feeds get package routes. These use the resource id computed from the feed
        // type, feed id, package id and version.
        if (feed.FeedType == FeedType.BuiltIn)
        {
            var packageRoutes = Route.Api.ForSpace(feed.SpaceId).Packages;

            resource.Links.Add("Self", UrlTemplate.Resolve(packageRoutes.Get, new { id = resource.Id }, false))
                .Add("AllVersions", UrlTemplate.Resolve(packageRoutes.Template, new { packageId = resource.PackageId }, false))
                .Add("Raw", UrlTemplate.Resolve(packageRoutes.Raw, new { id = resource.Id }, false));
        }

        return resource;
    }
}
