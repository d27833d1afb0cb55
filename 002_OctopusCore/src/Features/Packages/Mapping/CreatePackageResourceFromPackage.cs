/*
 * Maps a package into the API resource returned for package endpoints. Create fills a plain
 * PackageResource for any feed type. CreateBuiltIn fills the built-in feed subtype and adds its
 * size and hash. Both share SetResourceProperties, which copies the package metadata, optional
 * release notes and build information, and builds the space-scoped links.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuildInformation;
using Octopus.Core.Model.Packages;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.Mapping
{
    public class CreatePackageResourceFromPackage : ICreatePackageResourceFromPackage
    {
        readonly IOctopusBuildInformationMapper buildInformationMapper;

        public CreatePackageResourceFromPackage(IOctopusBuildInformationMapper buildInformationMapper)
        {
            this.buildInformationMapper = buildInformationMapper;
        }

        /// <summary>
        /// The caller chooses the feed type and feed id. No size or hash is computed here.
        /// </summary>
        public async Task<PackageResource> Create(IPackage package,
            SpaceId spaceId,
            FeedType feedType,
            string feedId,
            bool includeNotes,
            BuildInformationPersistenceModel? buildInformation,
            bool includeWorkItems,
            CancellationToken cancellationToken)
        {
            var resource = new PackageResource();
            await SetResourceProperties(resource, package, spaceId, feedType, feedId, includeNotes, buildInformation, includeWorkItems, cancellationToken);

            return resource;
        }

        /// <summary>
        /// The feed type is fixed to BuiltIn. Size and hash are read from the package only after
        /// the shared properties have been set, so this path does extra work on the package that
        /// Create avoids.
        /// </summary>
        public async Task<PackageFromBuiltInFeedResource> CreateBuiltIn(IPackage package,
            SpaceId spaceId,
            string builtInFeedId,
            bool includeNotes,
            BuildInformationPersistenceModel? buildInformation,
            bool includeWorkItems,
            CancellationToken cancellationToken)
        {
            var resource = new PackageFromBuiltInFeedResource();
            await SetResourceProperties(resource, package, spaceId, FeedType.BuiltIn, builtInFeedId, includeNotes, buildInformation, includeWorkItems, cancellationToken);
            resource.PackageSizeBytes = package.GetSize();
            resource.Hash = package.CalculateHash();

            return resource;
        }

        /// <summary>
        /// Fills the given resource in place. The Id must be set before the links, because the Self
        /// and Raw links are resolved from resource.Id.
        /// </summary>
        async Task SetResourceProperties(PackageResource resource,
            IPackage package,
            SpaceId spaceId,
            FeedType feedType,
            string feedId,
            bool includeNotes,
            BuildInformationPersistenceModel? buildInformation,
            bool includeWorkItems,
            CancellationToken cancellation)
        {
            // Nothing here is awaited, so this completes synchronously.
            await Task.CompletedTask;
            // The Id combines feed type, feed id, package id and version, so the same package in
            // two feeds gets two different ids.
            resource.Id = PackageResourceHelper.GetResourceId(feedType, feedId, package.PackageId, package.Version);
            resource.FeedId = feedId;
            resource.PackageId = package.PackageId;
            resource.Description = package.Description;
            resource.Title = package.Title;
            resource.Summary = package.Summary;
            resource.Version = package.Version.ToString();
            resource.FileExtension = package.FileExtension;
            // Release notes are included only when requested and the package implements
            // IPackageWithReleaseNotes. Otherwise the field is null.
            resource.ReleaseNotes = includeNotes && package is IPackageWithReleaseNotes releaseNotesPackage ? releaseNotesPackage.ReleaseNotes : null;
            // Missing build information leaves the field null. Otherwise includeWorkItems is
            // passed to the mapper.
            resource.PackageVersionBuildInformation = buildInformation == null ? null : buildInformationMapper.Map(buildInformation, includeWorkItems);

            // Only a year after 1800 counts as a real publish date. A default value such as year 1
            // is reported as null rather than as an ancient date.
            if (package.Published.HasValue && package.Published.Value.Year > 1800)
            {
                resource.Published = package.Published.Value;
            }
            else
            {
                resource.Published = null;
            }

            // Every route below is scoped to the given space.
            var spaceScoped = Route.Api.ForSpace(spaceId);
            var packageRoutes = spaceScoped.Packages;
            // Self and Raw are resolved from the resource id, AllVersions from the package id, and
            // Feed from the feed id.
            resource.Links = LinkCollection.Self((Href)UrlTemplate.Resolve(packageRoutes.Get, new { id = resource.Id }))
                .Add("AllVersions", (Href)UrlTemplate.Resolve(packageRoutes.Template, new { packageId = resource.PackageId }))
                .Add("Feed", (Href)UrlTemplate.Resolve(spaceScoped.Feeds.Get, new { id = feedId }))
                .Add("Raw", (Href)UrlTemplate.Resolve(packageRoutes.Raw, new { id = resource.Id }));
        }
    }
}
