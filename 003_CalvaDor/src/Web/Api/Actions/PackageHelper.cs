/*
 * Maps package, package-version and package-description models into API resources, each with
 * hypermedia links resolved from the package and feed routes. The two package overloads share one
 * private mapper, and the built-in variant adds size and hash after it. MakeResourceId builds the
 * resource ids, and ParseResourceVersion reads ids back by stripping the "packages-" prefix and
 * rejecting ids that contain "-feeds-".
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Feed;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Feeds;
using Octopus.Core.Util;
using Octopus.Core.Versioning;
using Octopus.Data.Model;
using CalvaDor.Web.Routes.Api;
using Octopus.Versioning;

namespace CalvaDor.Web.Api.Actions
{
    public class PackageHelper
    {
        readonly PackageRoutes packageRoutes;
        readonly FeedRoutes feedRoutes;

        public PackageHelper(PackageRoutes packageRoutes, FeedRoutes feedRoutes)
        {
            this.packageRoutes = packageRoutes;
            this.feedRoutes = feedRoutes;
        }

        /// <summary>
        /// When id contains "-feeds-", this returns false with both outputs left null. Otherwise
        /// every "packages-" occurrence is removed and PackageIdentity splits the rest, e.g.
        /// "packages-MyApp.1.2.0" is parsed as "MyApp.1.2.0".
        /// </summary>
        public static bool ParseResourceVersion(string id, out string packageId, out IVersion version)
        {
            packageId = null;
            version = null;

            if (id.Contains("-feeds-"))
                return false;

            return PackageIdentity.TryParsePackageIdAndVersion(id.Replace("packages-", ""), out packageId, out version);
        }

        public PackageResource ToResource(IPackage package, FeedType feedType, string feedId, bool includeNotes)
        {
            var model = new PackageResource();
            MapResource(package, model, feedType, feedId, includeNotes);
            return model;
        }

        public PackageFromBuiltInFeedResource ToBuiltInPackageResource(IPackage package, string builtInFeedId, bool includeNotes)
        {
            var model = new PackageFromBuiltInFeedResource();
            MapResource(package, model, FeedType.BuiltIn, builtInFeedId, includeNotes);
            // Size and hash are set only on built-in feed resources, taken from calls on the
            // package after the shared mapping.
            model.PackageSizeBytes = package.GetSize();
            model.Hash = package.CalculateHash();
            return model;
        }

        void MapResource(IPackage package, PackageResource resource, FeedType feedType, string feedId, bool includeNotes)
        {
            resource.Id = MakeResourceId(feedType, feedId, package.PackageId, package.Version);
            resource.FeedId = feedId;
            resource.PackageId = package.PackageId;
            resource.Description = package.Description;
            resource.Title = package.Title;
            resource.Summary = package.Summary;
            resource.Version = package.Version.ToString();
            resource.FileExtension = package.FileExtension;
            // Notes are filled only when includeNotes is true and the package implements
            // IPackageWithReleaseNotes; otherwise ReleaseNotes is null.
            var packageWithReleaseNotes = package as IPackageWithReleaseNotes;
            resource.ReleaseNotes = includeNotes ? packageWithReleaseNotes?.ReleaseNotes : null;
            // A year of 1800 or earlier counts as no date, so a default such as DateTime.MinValue
            // (year 1) gives an empty string; later dates are converted to local time before
            // formatting.
            resource.Published =  package.Published != null && package.Published.Value.Year > 1800 ? package.Published.Value.ToLocalTime().NormalFormatDateAndTimeWithTimeZone() : string.Empty; //For packages that are missing Published property, provide empty string
            // Self and Raw are keyed by the resource id, AllVersions by the package id and Feed by
            // the feed id.
            resource.Links = LinkCollection.Self(UrlTemplate.Resolve(packageRoutes.Get, new {id = resource.Id}))
                .Add("AllVersions", UrlTemplate.Resolve(packageRoutes.Template, new {packageId = resource.PackageId}))
                .Add("Feed", UrlTemplate.Resolve(feedRoutes.Get, new {id = feedId}))
                .Add("Raw", UrlTemplate.Resolve(packageRoutes.Raw, new {id = resource.Id}));
        }

        public PackageVersionResource ToResource(PackageVersion model, Core.Model.Feed.Feed feed, string packageId)
        {
            var resource = new PackageVersionResource
            {
                Version = model.Version.OriginalString,
                SizeBytes = model.SizeBytes,
                Published = model.Published != null && model.Published.Value.Year > 1800 ? model.Published : null, //For packages that are missing Published property, specify null so that API does not add date
                Title = model.Title,
                FeedId = feed.Id,
                PackageId = packageId,
                ReleaseNotes = model.ReleaseNotes
            };
            // The id shape depends on the feed type, so the same package gets different ids in
            // built-in and other feeds.
            resource.Id = MakeResourceId(feed.FeedType, feed.Id, packageId, model.Version);
            resource.Links = new LinkCollection()
                .Add("Feed", UrlTemplate.Resolve(feedRoutes.Get, new { id = feed.Id }));

            // Only built-in feeds get Self, AllVersions and Raw links; every other feed type keeps
            // just the Feed link.
            if (feed.FeedType == FeedType.BuiltIn)
            {
                resource.Links
                    .Add("Self", UrlTemplate.Resolve(packageRoutes.Get, new { id = resource.Id }))
                    .Add("AllVersions", UrlTemplate.Resolve(packageRoutes.Template, new { packageId = resource.PackageId }))
                    .Add("Raw", UrlTemplate.Resolve(packageRoutes.Raw, new { id = resource.Id }));
            }
            
            return resource;
        }

        public PackageDescriptionResource ToResource(PackageDescription model, string feedId)
        {
            return new PackageDescriptionResource
            {
                Name = model.Name,
                Description = model.Description,
                Id = model.PackageId,
                LatestVersion = model.LatestVersion?.OriginalString,
                Links = new LinkCollection()
                    .Add("SearchPackageVersionsTemplate",
                        feedRoutes.SearchPackageVersions.Replace("{packageId}", model.PackageId)
                            .Replace("{feedId}", feedId))
            };
        }

        public static string MakeResourceId(FeedType feedType, string feedId, string packageId, IVersion packageVersion)
        {
            // Built-in feeds omit the feed part. For example, feed "feeds-nuget", package "MyApp"
            // and version 1.2.0 give "packages-feeds-nuget-MyApp.1.2.0", which
            // ParseResourceVersion rejects. A built-in feed gives "packages-MyApp.1.2.0".
            var feedPart = feedType == FeedType.BuiltIn ? string.Empty : "-" + feedId;

            return string.Format("packages{0}-{1}.{2}", feedPart, packageId, packageVersion);
        }
    }
}
