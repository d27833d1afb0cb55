/*
 * Answers package queries against one feed, either by searching for packages or by looking up the
 * latest version of each listed id. Handle sends a request that has a package id or a
 * partial-match flag to Search, and any other request to Versions with the request's PackageIds.
 * Both methods load the feed by id, return an empty result when it is absent, and ask the feed
 * factory for a repository. Built-in feeds go through the built-in repository, the
 * build-information loader and the resource creator. Other feed types are mapped straight from
 * repository results into PackageResource. Each path records its parameters on a tracing activity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuildInformation;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Packages.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Shared.Links;
using Serilog;

namespace Octopus.Core.Features.Packages
{
    internal class GetPackagesRequestV1Handler : IHandleRequest<GetPackagesRequestV1,GetPackagesResponseV1>
    {
        readonly Persistence.IReadOnlyDocumentStore<Feed, string> feeds;
        readonly PackageBuildInformationLoader buildInformationLoader;
        readonly IPackageFeedFactory packageRepositoryFactory;
        readonly ILogger logger;
        readonly ICreatePackageResourceFromPackage packageResourceCreator;

        public GetPackagesRequestV1Handler(Persistence.IReadOnlyDocumentStore<Feed,string> feeds, PackageBuildInformationLoader buildInformationLoader, IPackageFeedFactory packageRepositoryFactory,ICreatePackageResourceFromPackage packageResourceCreator, ILogger logger)
        {
            this.feeds = feeds;
            this.buildInformationLoader = buildInformationLoader;
            this.packageRepositoryFactory = packageRepositoryFactory;
            this.packageResourceCreator = packageResourceCreator;
            this.logger = logger;
        }

        /// <summary>
        /// Request values left null get defaults here: pre-releases are allowed and at most 20
        /// results are taken. On the search path multiple versions are included while notes and
        /// work items are left out. On the Versions path work items are included.
        /// </summary>
        public async Task<GetPackagesResponseV1> Handle(GetPackagesRequestV1 request, CancellationToken cancellationToken)
        {
            try
            {
                // A partial-match flag, whether true or false, or a non-blank package id selects
                // the search path. A request with neither is treated as a latest-version lookup
                // for PackageIds.
                if (request.PartialMatch.HasValue 
                    || !string.IsNullOrWhiteSpace(request.PackageId))
                {
                    // A non-blank PreReleaseTag is compiled as a regular expression. A malformed
                    // pattern throws a RegexParseException, which is an ArgumentException, so the
                    // catch below reports it with the version-range message as well.
                    var searchOptions = new PackageVersionSearchOptions
                    {
                        AllowPreReleases = request.IncludePreRelease ?? true,
                        PreReleaseTag = !string.IsNullOrWhiteSpace(request.PreReleaseTag) ? new System.Text.RegularExpressions.Regex(request.PreReleaseTag) : null,
                        VersionRange = request.VersionRange
                    };

                    // For example, a request with only PackageId set runs an exact-match search
                    // for up to 20 versions, pre-releases included, without notes or work items.
                    return new GetPackagesResponseV1((await Search(request.SpaceId, request.FeedId.Value, request.PackageId, request.PartialMatch ?? false, request.IncludeMultipleVersions ?? true, request.IncludeNotes ?? false, request.IncludeWorkItems ?? false, request.Take ?? 20, searchOptions, request.DescriptionsOptional ?? false, cancellationToken)).ToArray());
                }

                else
                {
                    // Ids that have no version in the feed are left out of the response rather
                    // than reported.
                    return new GetPackagesResponseV1((await Versions(request.SpaceId, request.FeedId.Value, request.PackageIds, request.IncludeWorkItems ?? true, cancellationToken)).ToArray());
                }
            }
            catch (ArgumentException ex)
            {
                // Any ArgumentException raised in either path is rethrown as a DomainException
                // about the versionRange parameter, with the original exception kept as the inner
                // exception.
                throw new DomainException($"The 'versionRange' parameter was not a valid NuGet version-range (see {OctoLink.Create("NuGetVersioning")})", ex);
            }
        }

        /// <summary>
        /// Returns at most take matches. Built-in results are filtered by version and enriched with
        /// build information, while other feeds are mapped field by field.
        /// </summary>
        async ValueTask<System.Collections.Generic.IEnumerable<PackageResource>> Search(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,string feedId, string packageId, bool partialMatch, bool includeMultipleVersions, bool includeNotes, bool includeWorkItems, int take, PackageVersionSearchOptions searchOptions, bool descriptionsOptional, CancellationToken cancellationToken)
        {
            // StartActivity returns null when nothing listens, hence the null-conditional SetTag
            // calls. Disposing the activity at method exit ends the span.
            using var activity = ActivitySources.Default.StartActivity(nameof(GetPackagesRequestV1Handler) + "." + nameof(Search), ActivityKind.Internal);
            
            activity?.SetTag("octopus.parameter.feedId", feedId);
            activity?.SetTag("octopus.parameter.partialMatch", partialMatch);
            activity?.SetTag("octopus.parameter.includeMultipleVersions", includeMultipleVersions);
            activity?.SetTag("octopus.parameter.includeNotes", includeNotes);
            activity?.SetTag("octopus.parameter.includeWorkItems", includeWorkItems);
            activity?.SetTag("octopus.parameter.take", take);
            
            // An unknown feed id yields an empty list rather than an error.
            var feed = await feeds.GetOrNullAsync(feedId, cancellationToken);
            if (feed == null)
                return Array.Empty<PackageResource>();

            activity?.SetTag("octopus.feed.type", feed.FeedType);
            
            var repository = packageRepositoryFactory.CreatePackageFeed(feed);
            
            // The repository is cast to IBuiltInPackageRepository only for FeedType.BuiltIn. For
            // that type the factory must return that interface, or the cast throws
            // InvalidCastException.
            if (feed.FeedType == FeedType.BuiltIn)
            {
                var builtInRepository = (IBuiltInPackageRepository)repository;
                IEnumerable<IPackage> results; 
                
                // Partial match looks for ids containing the text, with a null id treated as an
                // empty string. The second element of the returned tuple is discarded.
                if (partialMatch)
                {
                    var (containing, _) = await builtInRepository.GetPackagesContaining(
                        packageId ?? "", 
                        cancellationToken, 
                        0, 
                        take, 
                        true, 
                        descriptionsOptional);
                    results = containing;
                }
                else
                {
                    // Exact match hands the search options to the repository, skipping 0 and
                    // taking at most take versions.
                    results = await builtInRepository.GetVersions(
                        packageId, 
                        cancellationToken, 
                        searchOptions, 
                        0, 
                        take, 
                        descriptionsOptional);
                }
                
                // With multiple versions included, results are sorted newest first. Otherwise one
                // package per id is kept through PackageComparer.PackageId and the list is sorted
                // by id. For example, versions 1.0 and 2.0 of one id collapse to whichever came
                // first in repository order.
                results = includeMultipleVersions 
                    ? results.OrderByDescending(p => p.Version).ToArray() 
                    : results.Distinct(PackageComparer.PackageId).OrderBy(o => o.PackageId).ToArray();
                
                // Null entries are dropped and the version options are applied here. This also
                // filters the partial-match results, because GetPackagesContaining is not given
                // the options.
                var packages = results
                    .WhereNotNull()
                    .Where(p => searchOptions.SatisfiesVersion(p.Version)).ToArray();
                
                // Build information is loaded for all packages in one call. A resource is then
                // created for each package and build-information pair, and Task.WhenAll awaits
                // them together, keeping input order.
                return await Task.WhenAll((await buildInformationLoader.GetBuildInformation(packages, cancellationToken))
                    .Select(x => packageResourceCreator.Create(x.Item1, spaceId, feed.FeedType, feed.Id, includeNotes, x.Item2, includeWorkItems, cancellationToken)));
            }
            
            // Non-built-in partial match reports each found package with its latest version's
            // original string, or a null version when the feed gives none.
            if (partialMatch)
            {
                var (packages, _) = await repository.SearchPackages(packageId ?? "", logger, cancellationToken, 0, take);

                return packages.WhereNotNull().Select(p => new PackageResource()
                {
                    Id = p.PackageId,
                    FeedId = feedId,
                    PackageId = p.PackageId,
                    Title = p.Name,
                    Version = p.LatestVersion?.OriginalString,
                    Description = p.Description
                });
            }
            
            // Only the first tuple element, the version list, is used.
            var versions = await repository.ListVersions(packageId, logger, searchOptions, cancellationToken, 0, take);
            
            // Id is the bare package id here, so every version of one package carries the same Id.
            return versions.Item1.Select(p => new PackageResource()
            {
                Id = packageId,
                FeedId = feedId,
                PackageId = packageId,
                Version = p.Version.ToString(),
                Published = p.Published,
                Title = p.Title
            });
        }

        /// <summary>
        /// Resolves only the newest version of each requested id. For built-in feeds includeNotes
        /// is always passed as false.
        /// </summary>
        async ValueTask<System.Collections.Generic.IEnumerable<PackageResource>> Versions(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, string feedId, System.Collections.Generic.IEnumerable<string> packageIds, bool includeWorkItems, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity(nameof(GetPackagesRequestV1Handler) + "." + nameof(Versions), ActivityKind.Internal);
            
            activity?.SetTag("octopus.parameter.feedId", feedId);
            activity?.SetTag("octopus.parameter.includeWorkItems", includeWorkItems);
            
            var feed = await feeds.GetOrNullAsync(feedId, cancellationToken);
            if (feed == null)
                return Array.Empty<PackageResource>();

            activity?.SetTag("octopus.feed.type", feed.FeedType);
            
            var repository = packageRepositoryFactory.CreatePackageFeed(feed);
            
            if (feed.FeedType == FeedType.BuiltIn)
            {
                // Ids are looked up one after another with skip 0 and take 1, so at most one
                // package is expected for each. Ids with no version give null, which WhereNotNull
                // removes.
                var packages = await packageIds.ToAsyncEnumerable().Select(
                    async (string p, CancellationToken ct) => (await ((IBuiltInPackageRepository)repository).GetVersions(p, ct, 0, 1, true)).Item1.SingleOrDefault()
                ).WhereNotNull().ToArrayAsync(cancellationToken);
                
                // The build-information and resource steps mirror Search, with notes excluded.
                return await Task.WhenAll((await buildInformationLoader.GetBuildInformation(packages.ToArray(), cancellationToken))
                    .Select(versionWithBuildInformation => packageResourceCreator.Create(versionWithBuildInformation.Item1, spaceId, feed.FeedType, feed.Id, false, versionWithBuildInformation.Item2, includeWorkItems, cancellationToken)));
            }

            return await packageIds
                .ToAsyncEnumerable()
                .Select(async (string p, CancellationToken ct) =>
                {
                    // Other feeds list versions per id with default search options, and the first
                    // returned entry is treated as the latest.
                    var (packages, _) = await repository.ListVersions(p, logger, new PackageVersionSearchOptions(), ct, 0, 1);
                    var package = packages.FirstOrDefault();
                    if (package == null)
                        return null;
                    // The Id comes from PackageResourceHelper, built from feed type, feed, package
                    // id and version. Title repeats the package id because no title is read on
                    // this path.
                    return new PackageResource()
                    {
                        Id = PackageResourceHelper.GetResourceId(feed.FeedType, feedId, p, package.Version),
                        FeedId = feedId,
                        PackageId = p,
                        Version = package.Version.OriginalString,
                        Published = package.Published,
                        Title = p
                    };
                })
                .WhereNotNull().ToArrayAsync(cancellationToken);
        }
    }
}
