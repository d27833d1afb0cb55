/*
 * Exposes a NuGet source repository (v2 or v3) through the package feed interfaces: search,
 * version listing, latest version per rule, release notes, and download into the local package
 * cache. Every remote call goes through one SourceRepository, either passed in or built from the
 * feed settings. Each metadata request uses a new SourceCacheContext with refresh set, so results
 * are fetched fresh each time. Listing and per-rule lookups fetch metadata for every version in
 * one call, then filter, sort and page in memory. A download streams the package into a file that
 * the package cache creates, then reads that file back as a FileSystemNuGetPackage to build the
 * StoredPackage that is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NuGet.Common;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using Octopus.Core.Extensions;
using Octopus.Core.Model.NuGet;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Octopus.Versioning.Semver;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Octopus.Core.Packages.NuGet
{
    public class ExternalHttpNuGetPackageFeed : IPackageFeedWithLocalCache, IPackageFeedWithBatchedOperations
    {
        /// <summary>
        /// 80 KB buffer used when copying the network stream into the cache stream during a
        /// download.
        /// </summary>
        const int DefaultCopyBufferSize = 1024 * 80;

        readonly Model.NuGet.NuGetFeed feed;
        readonly IOctopusFileSystem fileSystem;
        readonly IPackageCache packageCache;
        private readonly SourceRepository sourceRepository;

        public ExternalHttpNuGetPackageFeed(NuGetFeed feed,
                                            IOctopusFileSystem fileSystem,
                                            IPackageCache packageCache,
                                            SourceRepository? sourceRepository = null)
        {
            // feed is required both for GetConfiguration and for building the default repository;
            // packageCache is required for downloads and cache lookups.
            if (feed is null)
            {
                throw new ArgumentNullException(nameof(feed));
            }

            if (packageCache is null)
            {
                throw new ArgumentNullException(nameof(packageCache));
            }

            this.feed = feed;
            this.fileSystem = fileSystem;
            this.packageCache = packageCache;
            // A repository supplied by the caller takes precedence; otherwise one is built from
            // the feed, so all later requests use that feed's source and credentials.
            this.sourceRepository = sourceRepository is not null
                ? sourceRepository
                : NuGetSourceRepositoryFactory.CreateSourceRepository(feed);
        }

        public bool SupportsDownloadOnAgent => true;

        /// <summary>
        /// On an HttpV2 feed, the V2FeedParser is tried first and its result is returned directly.
        /// If it finds nothing, or the feed is not v2, the PackageMetadataResource is queried
        /// instead. In that path a missing package returns null, and empty release notes may be
        /// filled from the catalog.
        /// </summary>
        public async Task<PackageNotes> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
        {
            var nugetVersion = version.ToNuGetVersion();
            var nugetIdentity = new global::NuGet.Packaging.Core.PackageIdentity(packageId, nugetVersion);

            var feedType = await sourceRepository.GetFeedType(cancellationToken);
            if (feedType == global::NuGet.Protocol.FeedType.HttpV2)
            {
                //try the v2 way first
                var httpSource = HttpSource.Create(sourceRepository);
                var parser = new V2FeedParser(
                    httpSource,
                    sourceRepository.PackageSource.SourceUri.ToString(),
                    sourceRepository.PackageSource.Source);
                var package = await parser.GetPackage(nugetIdentity, new SourceCacheContext().WithRefreshCacheTrue(), NullLogger.Instance, cancellationToken);
                if (package != null)
                {
                    return new PackageNotes { ReleaseNotes = package.ReleaseNotes, Published = package.Published, Description = package.Description };
                }
            }

            var metadataResource = await sourceRepository.GetResourceAsync<PackageMetadataResource>(cancellationToken);
            var metadata = await metadataResource.GetMetadataAsync(nugetIdentity, new SourceCacheContext().WithRefreshCacheTrue(), NullLogger.Instance, cancellationToken);
            if (metadata == null)
            {
                return null;
            }

            // Only the metadata-resource path gets the catalog fallback; notes from the v2 parser
            // are returned as they are.
            var notes = await FetchReleaseNotesFromCatalogIfEmpty(metadata, cancellationToken);
            return new PackageNotes { ReleaseNotes = notes, Published = metadata.Published, Description = metadata.Description };
        }

        public IFeed GetConfiguration()
        {
            return feed;
        }

        public string GetDescription()
        {
            return feed.GetDescription();
        }

        /// <summary>
        /// skip is ignored and take goes to the search. totalResults is the number of items
        /// returned after client-side filtering, not a count from the feed. For example, with take
        /// 30 and 100 matches on the feed, the total is at most 30.
        /// </summary>
        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            var results = await SearchForPackagesNamedLike(term, take, cancellationToken);

            var found = results
                        .Select(p => new ExternalHttpNuGetPackage(p))
                        .ToArray();

            return (found
                    .Select(pkg => new PackageDescription
                    {
                        Description = pkg.Description,
                        Name = pkg.Title,
                        PackageId = pkg.PackageId,
                        LatestVersion = pkg.Version,
                    })
                    .ToArray(),
                    found.Length);
        }

        /// <summary>
        /// Versions are filtered on their Octopus form but sorted newest first by their semantic
        /// form. total counts the filtered versions before paging. For example, with 50 matching
        /// versions, skip 30 and take 30 return the 31st to 50th newest (20 items), and total is
        /// 50.
        /// </summary>
        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(
            string packageId,
            ILogger logger,
            PackageVersionSearchOptions searchOptions,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool includeReleaseNotes = false)
        {
            var packageMetadatas = await FetchPackageMetadataForAllVersionsExpensive(packageId, allowPreRelease: true, cancellationToken);
            var allVersions = packageMetadatas.Select(metadata => new
                               {
                                   Metadata = metadata,
                                   SortVersion = VersionFactory.CreateSemanticVersion(metadata.Identity.Version.ToString()),
                                   Version = VersionFactory.CreateOctopusVersion(metadata.Identity.Version.ToString())
                               })
                               .Where(p => searchOptions.SatisfiesVersion(p.Version))
                               .OrderByDescending(p => p.SortVersion)
                               .ToList();

            var total = allVersions.Count;
            var selected = allVersions.Skip(skip).Take(take).ToList();

            var results = new List<PackageVersion>(selected.Count);
            foreach (var item in selected)
            {
                string? releaseNotes = null;
                // Release notes are fetched one version at a time. When notes are empty this can
                // add one catalog request for each version on the page.
                if (includeReleaseNotes)
                {
                    releaseNotes = await FetchReleaseNotesFromCatalogIfEmpty(item.Metadata, cancellationToken);
                }

                results.Add(new PackageVersion
                            {
                                Version = item.Version,
                                Published = item.Metadata.Published,
                                PackageId = packageId,
                                ReleaseNotes = releaseNotes
                            });
            }

            return (results.ToArray(), total);
        }

        /// <summary>
        /// A single all-versions fetch is shared by every rule. Each rule maps to the highest
        /// matching version, or to null when nothing matches. Here Version holds the semantic form
        /// and SortVersion the Octopus form, the reverse of ListVersions. Duplicate rules in
        /// searchOptions would make ToDictionary throw.
        /// </summary>
        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>> GetLatestVersionPerVersionRule(
            string packageId,
            IEnumerable<PackageVersionSearchOptions> searchOptions,
            CancellationToken cancellationToken)
        {
            var metaDatas = await FetchPackageMetadataForAllVersionsExpensive(packageId, allowPreRelease: true, cancellationToken);
            var found = metaDatas.Select(wrapped => new
                                 {
                                     Package = new PackageVersion
                                               {
                                                   Version = VersionFactory.CreateSemanticVersion(wrapped.Identity.Version.ToString()),
                                                   PackageId = packageId
                                               },
                                     SortVersion = VersionFactory.CreateOctopusVersion(wrapped.Identity.Version.ToString())
                                 })
                                 .ToList();

            return searchOptions
                   .Select(searchOption =>
                   {
                       var filtered = found
                                      .Where(f => searchOption.SatisfiesVersion(f.Package.Version))
                                      .MaxBy(f => f.SortVersion)?.Package;

                       return new { searchOption, res = filtered };
                   })
                   .ToDictionary(i => i.searchOption, i => i.res);
        }

        /// <summary>
        /// Returns metadata for every listed version, prerelease included, because allowPreRelease
        /// is true at both call sites. The third argument, false, leaves out unlisted versions.
        /// </summary>
        async Task<IEnumerable<IPackageSearchMetadata>> FetchPackageMetadataForAllVersionsExpensive(
            string packageId,
            bool allowPreRelease,
            CancellationToken cancellationToken)
        {
            var metadataResource = await sourceRepository.GetResourceAsync<PackageMetadataResource>(cancellationToken);
            return await metadataResource.GetMetadataAsync(packageId, allowPreRelease, false, new SourceCacheContext().WithRefreshCacheTrue(), NullLogger.Instance, cancellationToken);
        }

        /// <summary>
        /// Returns the metadata's own notes when they are non-empty. Otherwise it reads
        /// "releaseNotes" from the catalog entry, which only v3 registration metadata with a
        /// CatalogUri has. A 404 is ignored and yields null JSON. Any exception inside the try also
        /// yields null, so a failed notes lookup never fails the caller.
        /// </summary>
        async Task<string?> FetchReleaseNotesFromCatalogIfEmpty(IPackageSearchMetadata package, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(package.ReleaseNotes) == false)
            {
                return package.ReleaseNotes;
            }

            // Metadata of any other type, such as v2 results, has no catalog link, so null is
            // returned.
            if (package is PackageSearchMetadataRegistration reg &&
                reg.CatalogUri != null)
            {
                try
                {
                    var httpSource = HttpSource.Create(sourceRepository);
                    var catalogJson = await httpSource.GetJObjectAsync(new HttpSourceRequest(reg.CatalogUri.ToString(), NullLogger.Instance) { IgnoreNotFounds = true }, NullLogger.Instance, cancellationToken);
                    if (catalogJson != null)
                    {
                        return catalogJson["releaseNotes"]?.ToString();
                    }
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        async Task<IEnumerable<IPackageSearchMetadata>> SearchForPackagesNamedLike(string packageId, int take, CancellationToken cancellationToken, bool exactPackageIdMatch = false)
        {
            // A null term becomes empty. SearchFilter(true) includes prerelease versions, and
            // delisted packages are excluded.
            var searchTerm = (packageId ?? "").Trim();
            var filter = new SearchFilter(true)
            {
                IncludeDelisted = false,
                // Take won't do anything, we could use skip before? But for now we we don't tell the extension which page is being requested (just the number of items)
                // We ignore skip for now for the same reason, but search packages will always take the first 30 and filter on the client
            };

            try
            {
                var metadataResource = await sourceRepository.GetResourceAsync<PackageSearchResource>(cancellationToken);
                var search = await metadataResource.SearchAsync(searchTerm, filter, skip: 0, take, NullLogger.Instance, cancellationToken);
                // Matching is case-insensitive by lower-casing both sides with the current
                // culture.
                var normalizedSearchTerm = searchTerm.ToLower();

                return search
                       .Where(p =>
                       {
                           // Exact mode compares only the id. Otherwise a hit on either the id or
                           // the title keeps the result, so "json" matches an id "Newtonsoft.Json"
                           // as well as a package whose title contains "JSON".
                           if (exactPackageIdMatch)
                           {
                               return p.Identity.Id.ToLower() == normalizedSearchTerm;
                           }

                           return p.Identity.Id.ToLower().Contains(normalizedSearchTerm) || (p.Title != null && p.Title.ToLower().Contains(normalizedSearchTerm));
                       }).Take(take)
                       .ToList()
                       .OrderBy(o => o.Identity.Id)
                       .ThenBy(o => o.Identity.Version)
                       .ToList();
            }
            catch (FatalProtocolException e) when (e.InnerException is HttpRequestException rx)
            {
                if (rx.Message.Contains("401 (Unauthorized)"))
                {
                    throw new ApplicationException($"Package feed returned 401 Unauthorised, check the username and password for this feed. Also attempt to connect using NuGet.exe.");
                }

                if (rx.InnerException?.Message.Contains("The remote name could not be resolved") ?? false)
                {
                    throw new ApplicationException($"Could not connect to the package feed: {rx.InnerException.Message}");
                }

                // A 407 can show up either in the inner exception or in the proxy tunnel message,
                // so both are checked.
                if ((rx.InnerException?.Message.Contains("(407) Proxy Authentication Required") ?? false) ||
                    (rx.Message.Contains("The proxy tunnel request to proxy ") && rx.Message.Contains("failed with status code '407'")))
                {
                    throw new ApplicationException($"Package feed returned 407 proxy authentication required, check that the CalvaDor proxy settings are correctly configured. Also attempt to connect using NuGet.exe.");
                }

                // Any other HTTP failure is wrapped with the original HttpRequestException as the
                // inner exception.
                throw new ApplicationException($"Could not connect to the package feed", rx);
            }
        }

        public async Task<StoredPackage> DownloadPackageToLocalCache(string packageId,
                                                                     IVersion version,
                                                                     ITaskLog log,
                                                                     CancellationToken cancellationToken)
        {
            // The cache key includes the feed id, the same key GetLocallyCachedPackageOrDefault
            // builds, so a later lookup finds this download.
            var identifier = new PackageIdentity(packageId, version, feed.Id);

            try
            {
                // The package cache supplies the target stream and its own token to the delegate;
                // the delegate downloads the package into that stream.
                var file = await packageCache.CreateCachedPackageWithStream(
                    identifier,
                    ".nupkg",
                    async (stream, ct) =>
                    {
                        var resource = await sourceRepository.GetResourceAsync<NuGetDownloadResource>(ct);

                        var result = await resource.DownloadPackage(
                            new global::NuGet.Packaging.Core.PackageIdentity(packageId, version.ToNuGetVersion()),
                            async (networkStream) =>
                            {
                                await using (networkStream)
                                {
                                    log.Verbose($"Downloading {identifier} to Package Cache");
                                    await networkStream.CopyToAsync(stream, DefaultCopyBufferSize, ct);
                                }
                            },
                            log,
                            ct);

                        // A Cancelled result becomes an OperationCanceledException, and every
                        // other status except Available becomes an ApplicationException. Either
                        // one reaches the catch below.
                        if (result.Status == DownloadResourceResultStatus.Cancelled)
                        {
                            throw new OperationCanceledException("The package download was canceled.");
                        }

                        if (result.Status != DownloadResourceResultStatus.Available)
                        {
                            throw new ApplicationException($"The download package result was: {result.Status}");
                        }
                    },
                    cancellationToken);

                // The written file is opened again to read its manifest. That gives the id,
                // version and dependency warning from the package itself.
                var nuGetPackage = new FileSystemNuGetPackage(file.FullPath);
                nuGetPackage.LogDependenciesNotSupportedMessage(log);
                var package = nuGetPackage.MapToStoredPackage();
                log.Verbose($"Downloaded {package} to Package Cache with SHA1 {package.Hash}.");
                return package;
            }
            catch (Exception ex)
            {
                // If the unwrapped exception is a cancellation, it is rethrown with its original
                // stack through ExceptionDispatchInfo, so callers still see an
                // OperationCanceledException. Any other failure is wrapped with the package
                // identifier and the feed description.
                var unpackedException = ex.UnpackFromContainers();
                if (unpackedException is OperationCanceledException)
                {
                    ExceptionDispatchInfo.Capture(unpackedException).Throw();
                }

                throw new ApplicationException($"Unable to download package {identifier} from {GetDescription()}: {unpackedException.Message}", unpackedException);
            }
        }

        public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(string packageId,
                                                                           IVersion version,
                                                                           string expectedPackageHash,
                                                                           CancellationToken cancellationToken)
        {
            // The lookup itself is synchronous; this await only satisfies the async signature.
            await Task.CompletedTask;

            var identifier = new PackageIdentity(packageId, version, GetConfiguration().Id);

            // The expected hash is passed to the cache together with the id, version and
            // extension.
            return packageCache.GetPackage(identifier, ".nupkg", expectedPackageHash);
        }
    }
}
