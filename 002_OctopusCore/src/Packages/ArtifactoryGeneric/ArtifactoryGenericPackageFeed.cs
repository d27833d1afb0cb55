/*
 * Exposes an Artifactory generic repository as a package feed by reading package IDs and versions
 * out of artifact paths with a layout regex. The constructor compiles either the feed's own
 * pattern or the default one once, and every lookup hands a path-matching delegate to the feed
 * client: search and version listing read the pattern's groups, while notes and download keep only
 * artifacts whose module and baseRev groups equal the requested package and version. Version
 * listings are filtered by search options, ordered newest first and paged in memory. Downloads
 * write into the local package cache, which is also what the cached-package lookup reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Model.Exceptions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Http;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Packages.ArtifactoryGeneric
{
    public class ArtifactoryGenericPackageFeed :
        IPackageFeedWithLocalCache,
        IPackageFeedWithContributedVariables,
        IPackageFeedWithBatchedOperations
    {
        /// <summary>
        /// The named groups are orgPath, module, baseRev and ext, and the backreference \2 requires
        /// the file name to begin with the module directory name: for "libs/app/app-1.2.3.zip",
        /// orgPath is "libs", module "app", baseRev "1.2.3" and ext "zip", because ext may not
        /// start with a digit (except "7z"), which stops baseRev from ending after "1" or "1.2".
        /// </summary>
        const string DefaultLayoutRegex =
            "(?<orgPath>.+?)/(?<module>[^/]+)/(?<module>\\2)-(?<baseRev>[^/]+?)\\.(?<ext>(?:(?!\\d))[^\\-/]+|7z)";

        readonly ArtifactoryGenericFeed feed;
        readonly IPackageCache packageCache;
        readonly IOctopusFileSystem fileSystem;
        readonly IArtifactoryGenericFeedClient artifactoryGenericFeedClient;
        readonly Regex compiledLayoutRegex;

        public ArtifactoryGenericPackageFeed(ArtifactoryGenericFeed feed,
            IPackageCache packageCache,
            IOctopusFileSystem fileSystem,
            IOctopusHttpClientFactory httpClientFactory)
        {
            this.feed = feed;
            this.packageCache = packageCache;
            this.fileSystem = fileSystem;
            // The pattern is compiled once for this instance; a custom LayoutRegex that is not a
            // valid pattern makes the Regex constructor throw, so the feed cannot be built.
            compiledLayoutRegex = string.IsNullOrEmpty(feed.LayoutRegex)
                ? new Regex(DefaultLayoutRegex, RegexOptions.Compiled)
                : new Regex(feed.LayoutRegex, RegexOptions.Compiled);
            artifactoryGenericFeedClient = new ArtifactoryGenericFeedClient(httpClientFactory);
        }

        public bool SupportsDownloadOnAgent => true;

        public Uri FeedUri => new Uri(feed.FeedUri);

        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term,
            ILogger logger,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30)
        {
            // The client returns every matching package, so paging happens here in memory and the
            // total is the count before skip and take.
            var searchedPackages = (await artifactoryGenericFeedClient
                .ListPackages(FeedUri, term, feed.Repository, (artifact) => compiledLayoutRegex.Match(artifact.FullPath),
                    feed.GetCredentials(),
                    cancellationToken)).ToArray();

            var numberOfResults = searchedPackages.Length;

            var results = searchedPackages
                .Skip(skip)
                .Take(take)
                .ToArray();

            return (results, numberOfResults);
        }

        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(
            string packageId,
            ILogger logger,
            PackageVersionSearchOptions searchOptions,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool includeReleaseNotes = false)
        {
            var packageVersions = await GetPackageVersions(packageId, cancellationToken);

            var matchingVersions = packageVersions
                .Where(searchOptions.SatisfiesVersion)
                .ToArray();

            // Versions are ordered with TolerantVersionComparerWithReleaseNotes, so page
            // boundaries follow that comparer's ordering.
            var results = matchingVersions
                .OrderByDescending(v => v, new TolerantVersionComparerWithReleaseNotes())
                .Skip(skip)
                .Take(take)
                .Select(version => new PackageVersion
                {
                    Version = version,
                    PackageId = packageId
                })
                .ToArray();

            // The total returned here is the number of matching versions, not the page size
            // after skip and take.
            return (results, matchingVersions.Length);
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>>
            GetLatestVersionPerVersionRule(
                string packageId,
                IEnumerable<PackageVersionSearchOptions> searchOptions,
                CancellationToken cancellationToken)
        {
            var availableVersions = await GetPackageVersions(packageId, cancellationToken);
            // Copying to a list runs the lazy query from GetPackageVersions once instead of once
            // per rule.
            var allVersions = availableVersions.ToList();

            // Each rule maps to its highest satisfying version under the default IVersion
            // ordering, or to null when none satisfies it; ToDictionary throws if two rules are
            // equal as keys.
            var dictionary = searchOptions.ToDictionary(
                searchOption => searchOption,
                searchOption => allVersions
                    .Where(searchOption.SatisfiesVersion)
                    // We return the most recent.
                    .OrderByDescending(v => v)
                    .Select(version => new PackageVersion
                    {
                        Version = version,
                        PackageId = packageId
                    })
                    .FirstOrDefault()

            );

            return dictionary;
        }

        async Task<IEnumerable<IVersion>> GetPackageVersions(string packageId, CancellationToken cancellationToken)
        {
            // The selector turns each artifact path into its baseRev text, or an empty string when
            // the path does not fit the layout; any string that TryCreateOctopusVersion cannot
            // turn into a version is removed by WhereNotNull.
            var response = (await artifactoryGenericFeedClient
                .ListVersions(FeedUri, feed.Repository, packageId, (p) =>
                    {
                        var match = compiledLayoutRegex.Match(p.FullPath);

                        if (!match.Success)
                        {
                            return string.Empty;
                        }

                        return match.Groups["baseRev"].ToString();
                    },
                    feed.GetCredentials(),
                    cancellationToken))
                .Select(strVersion => VersionFactory.TryCreateOctopusVersion(strVersion))
                .WhereNotNull();

            return response;
        }

        public async Task<PackageNotes?> GetNotes(
            string packageId,
            IVersion version,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            var credentials = feed.GetCredentials();

            // The client receives the full packageId, while the match compares the module group
            // against only the last path segment.
            string sanitisedPackageId = GetActualPackageId(packageId);
            var packageDetails = await artifactoryGenericFeedClient.GetPackageDetails(FeedUri, feed.Repository,
                packageId, artifact =>
                {
                    var match = compiledLayoutRegex.Match(artifact.FullPath);
                    if (!match.Success)
                    {
                        return null;
                    }

                    // Both checks use exact string equality, so the baseRev in the path must have
                    // the same text as version.ToString().
                    if (match.Groups["baseRev"].Value.Equals(version.ToString())
                        && match.Groups["module"].Value.Equals(sanitisedPackageId))
                    {
                        return match;
                    }

                    return null;
                }, credentials, cancellationToken);
            if (packageDetails == null)
            {
                throw new DomainException($"Unable to find details for package '{packageId}' from {feed.FeedUri}");
            }

            return new PackageNotes
            {
                Description = packageDetails.Name,
                Published = packageDetails.LastModified
            };
        }

        public IFeed GetConfiguration()
        {
            return feed;
        }

        public string GetDescription()
        {
            return feed.GetDescription();
        }

        public async Task<StoredPackage> DownloadPackageToLocalCache(
            string packageId,
            IVersion version,
            ITaskLog log,
            CancellationToken cancellationToken)
        {
            var credentials = feed.GetCredentials();
            // "N" gives 32 hex characters and Substring(8) keeps the last 24, so each call gets
            // its own folder under the system temp path.
            var tempDirectory = Path.Combine(Path.GetTempPath(), "artifactory-generic", Guid.NewGuid().ToString("N").Substring(8));
            fileSystem.EnsureDirectoryExists(tempDirectory);
            var sanitisedPackageId = GetActualPackageId(packageId);

            try
            {
                var result = await artifactoryGenericFeedClient.GetDownloadPackagePath(FeedUri, feed.Repository, packageId,
                    (artifact) =>
                    {
                        var match = compiledLayoutRegex.Match(artifact.FullPath);
                        if (!match.Success)
                        {
                            return null;
                        }

                        if (match.Groups["baseRev"].Value.Equals(version.ToString())
                            && match.Groups["module"].Value.Equals(sanitisedPackageId))
                        {
                            return match;
                        }

                        return null;
                    }, credentials, cancellationToken);

                // No artifact whose module and baseRev matched means nothing to download, which is
                // reported as a DomainException.
                if (!result.HasValue)
                {
                    throw new DomainException($"Unable to download package '{packageId}' from {feed.FeedUri}");
                }
                
                var (downloadUri, downloadFileName) = result.Value;

                // The cache decides the target file path and passes it to the delegate, which
                // streams the HTTP response into that file.
                var storedPackage = await packageCache.CreateCachedPackageWithFile(
                    new PackageIdentity(packageId, version, feed.Id), downloadFileName, async (filePath, ct) =>
                    {
                        var downloadResponse =
                            await artifactoryGenericFeedClient.DownloadPackage(downloadUri, credentials, ct);
                        if (!downloadResponse.IsSuccessStatusCode)
                        {
                            throw new Exception($"{downloadResponse.Content}");
                        }

                        // Both streams are disposed before the delegate completes, so the file is
                        // closed before the cache continues.
                        await using (var rs = await downloadResponse.Content.ReadAsStreamAsync(ct))
                        await using (var sw = File.OpenWrite(filePath))
                        {
                            await rs.CopyToAsync(sw, ct);
                        }
                    }, cancellationToken);

                await fileSystem.DeleteDirectoryAsync(tempDirectory, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
                return storedPackage;
            }
            catch
            {
                await fileSystem.DeleteDirectoryAsync(tempDirectory, cancellationToken,
                    DeletionOptions.TryThreeTimesIgnoreFailure);
                throw;
            }
        }

        public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(string packageId, IVersion version,
            string expectedPackageHash, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Only the local cache is consulted; the key includes feed.Id, so the same package and
            // version from another feed is not returned.
            return packageCache.GetPackage(new PackageIdentity(packageId, version, feed.Id), ".*",expectedPackageHash);
        }

        /// <summary>
        /// For "libs/app" this returns "app", and a plain "app" stays "app"; an ID that is empty or
        /// made only of slashes leaves no parts, and Last throws.
        /// </summary>
        string GetActualPackageId(string packageId)
        {
            // packages will be stored with the repo path in package ID so strip it when searching the file contents
            return packageId.Split("/", StringSplitOptions.RemoveEmptyEntries).Last();
        }

        public async Task<Dictionary<string, PropertyValue>> AdditionalVariables(
            string packageId,
            IVersion version,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The regex variable reports DefaultLayoutRegex when the feed has no LayoutRegex, so
            // it matches the pattern this instance compiled.
            return new Dictionary<string, PropertyValue> { ["ArtifactoryGenericFeed.Regex"] = new PropertyValue(feed.LayoutRegex.IsNullOrEmpty() ? DefaultLayoutRegex : feed.LayoutRegex, false), ["ArtifactoryGenericFeed.Repository"] = new PropertyValue(feed.Repository, false) };
        }
    }
}
