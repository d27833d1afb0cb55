/*
 * Presents a Helm chart repository as a package feed: search, version listing, notes, download
 * into the local package cache, and latest version per rule. Each query fetches the repository
 * index again through the endpoint proxy and works over its Entries. GetChartPackageIdAndVersions
 * resolves an id case-insensitively and hands back the repository's own key, which callers treat
 * as "not found" when it is empty. Downloads go through the chart downloader into a per-call temp
 * folder, are copied into the package cache under the ".tgz" extension, and the folder is then
 * removed. Cache lookups use the same extension and feed id, so they find what downloads stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Versioning;
using Octopus.Core.Model.Helm;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Packages.Helm
{
    public class HelmPackageFeed : IPackageFeedWithLocalCache, IPackageFeed, IPackageFeedWithBatchedOperations
    {
        private const string Extension = ".tgz";
        private readonly IHelmEndpointProxy endpointProxy;
        private readonly IHelmChartDownloader chartDownloader;
        private readonly HelmFeed feed;
        private readonly IPackageCache packageCache;
        private readonly IOctopusFileSystem fileSystem;

        /// <summary>
        /// Builds the endpoint proxy from the feed's URI and credentials. new Uri(string) throws if
        /// FeedUri is not an absolute URI.
        /// </summary>
        public HelmPackageFeed(HelmFeed feed, IPackageCache packageCache, IOctopusFileSystem fileSystem, HttpClient client, IHelmChartDownloader helmChartDownloader)
            : this(feed, packageCache, fileSystem, new HelmEndpointProxy(client, new Uri(feed.FeedUri), feed.Username, feed.Password), helmChartDownloader)
        {
        }

        public HelmPackageFeed(HelmFeed feed, IPackageCache packageCache, IOctopusFileSystem fileSystem, IHelmEndpointProxy endpointProxy, IHelmChartDownloader chartDownloader)
        {
            this.feed = feed;
            this.packageCache = packageCache;
            this.fileSystem = fileSystem;
            this.endpointProxy = endpointProxy;
            this.chartDownloader = chartDownloader;
        }

        public bool SupportsDownloadOnAgent => true;

        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            // Matches charts whose key starts with the term, ignoring case. A null or empty term
            // matches every chart.
            var packagesDescriptions = (await endpointProxy.GetHelmFile(cancellationToken)).Entries
                .Where(t => string.IsNullOrEmpty(term) || t.Key.StartsWith(term, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // This count is taken before charts with no usable version are dropped below, so it
            // can exceed the number of results that skip/take can reach.
            var totalCount = packagesDescriptions.Count;

            var packages = packagesDescriptions.Select(t =>
                {
                    // Picks the highest non-deprecated version. For example, from 1.0.0, 1.5.0 and
                    // a deprecated 2.0.0 it picks 1.5.0. The null branch covers a chart with no
                    // non-deprecated version, and WhereNotNull then drops it.
                    var p = t.Value.Where(d => !d.Deprecated).MaxBy(x => x.Version);
                    return p == null
                        ? null
                        : new PackageDescription
                        {
                            Description = p.Description,
                            LatestVersion = p.Version,
                            Name = p.Name,
                            PackageId = t.Key
                        };
                })
                .WhereNotNull()
                .Skip(skip)
                .Take(take)
                .ToArray();

            return (packages, totalCount);
        }

        public async Task<(PackageVersion[], int)> ListVersions(string packageId, ILogger logger, PackageVersionSearchOptions searchOptions, CancellationToken cancellationToken, int skip = 0, int take = 30, bool includeReleaseNotes = false)
        {
            // When no key matches, FirstOrDefault on the dictionary yields a default pair with a
            // null key, so the result is empty with a total of 0.
            var (exactPackageId, versions) = await GetChartPackageIdAndVersions(packageId, cancellationToken);
            if (string.IsNullOrEmpty(exactPackageId))
                return (Array.Empty<PackageVersion>(), 0);

            // The total returned is the count of non-deprecated versions before searchOptions is
            // applied, not the count that satisfies the rule.
            var filtered = versions.Where(d => !d.Deprecated).ToList();

            // Versions are sorted newest first, then filtered by the rule, then paged. The index
            // gives no size, so SizeBytes is set to -1.
            return (filtered.OrderByDescending(x => x.Version)
                .Where(t => searchOptions.SatisfiesVersion(t.Version))
                .Skip(skip)
                .Take(take)
                .Select(f =>
                    new PackageVersion
                    {
                        PackageId = exactPackageId,
                        Published = f.Created,
                        ReleaseNotes = string.Empty,
                        SizeBytes = -1,
                        Title = f.Description,
                        Version = f.Version
                    }).ToArray(), filtered.Count);
        }

        private async Task<(string packageId, HelmFile.ChartData[] versions)> GetChartPackageIdAndVersions(string packageId, CancellationToken cancellationToken)
        {
            var file = await endpointProxy.GetHelmFile(cancellationToken);
            // The default KeyValuePair has a null Key and Value, which callers test through the
            // key. If two keys differ only by case, the first one enumerated wins.
            var package = file.Entries.FirstOrDefault(p => p.Key.Equals(packageId, StringComparison.OrdinalIgnoreCase));
            return (package.Key, package.Value);
        }

        public async Task<PackageNotes> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
        {
            var (exactPackageId, versions) = await GetChartPackageIdAndVersions(packageId, cancellationToken);
            if (string.IsNullOrEmpty(exactPackageId))
                return null;

            // The version must equal one listed in the index. No deprecation filter is applied
            // here.
            var exactVersion = versions.FirstOrDefault(v => version.Equals(v.Version));

            if (exactVersion == null)
                return null;

            return new PackageNotes
            {
                Published = exactVersion.Created,
                Description = exactVersion.Description,
                ReleaseNotes = "None"
            };
        }

        public IFeed GetConfiguration() => feed;

        public string GetDescription() => feed.GetDescription();

        public async Task<StoredPackage> DownloadPackageToLocalCache(
            string packageId, IVersion version,
            ITaskLog log, CancellationToken cancellationToken)
        {
            var (exactPackageId, versions) = await GetChartPackageIdAndVersions(packageId, cancellationToken);
            if (string.IsNullOrEmpty(exactPackageId))
                return null;

            var exactVersion = versions.FirstOrDefault(v => version.Equals(v.Version));
            // Uses the first non-null URL listed for the version. Having no URL is treated like an
            // unknown version and returns null.
            var chartUrl = exactVersion?.Urls.WhereNotNull().FirstOrDefault();

            if (exactVersion == null || chartUrl == null)
                return null;

            // An absolute URL is used as is. Anything else is treated as a path relative to the
            // feed URI and appended with AddPath.
            var uri = chartUrl.IsValidUrl() ? new Uri(chartUrl, UriKind.Absolute) : new Uri(uriString: feed.FeedUri).AddPath(chartUrl);
            // The "N" format gives 32 hex digits, and Substring(8) keeps the last 24. This makes a
            // per-call folder under the system temp "helm" directory, so concurrent downloads
            // don't share files.
            var tempFolder = Path.Combine(Path.GetTempPath(), "helm", Guid.NewGuid().ToString("N").Substring(8));
            fileSystem.EnsureDirectoryExists(tempFolder);
            try
            {
                // The caller's packageId, not the repository's exact key, names the staged file
                // and the cache identity. The cache identity pairs it with the index's version
                // object.
                var pkg = chartDownloader.Fetch(uri, packageId, version, tempFolder, feed.Username, feed.Password?.Value, log);
                if (!pkg.EndsWith(Extension))
                    throw new ControlledFailureException($"Unexpected chart package format {pkg}. Expected {Extension} file");

                // The cache supplies the destination path, and the callback copies the staged
                // archive into it.
                var package = await packageCache.CreateCachedPackageWithFile(new PackageIdentity(packageId, exactVersion.Version, feed.Id), Extension,
                    async (filePath, ct) =>
                    {
                        using var fr = System.IO.File.OpenRead(pkg);
                        using var sw = System.IO.File.OpenWrite(filePath);
                        await fr.CopyToAsync(sw, ct);
                    }, cancellationToken);
                // The temp folder is removed on success here and on failure in the catch. The bare
                // throw rethrows the original exception.
                await fileSystem.DeleteDirectoryAsync(tempFolder, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
                return package;
            }
            catch (Exception)
            {
                await fileSystem.DeleteDirectoryAsync(tempFolder, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
                throw;
            }
        }

        public async Task<StoredPackage> GetLocallyCachedPackageOrDefault(string packageId, IVersion version, string expectedPackageHash, CancellationToken cancellationToken)
        {
            // The cache lookup is synchronous. This await only satisfies the async Task signature.
            await Task.CompletedTask;
            // The identity and extension match those used by DownloadPackageToLocalCache, so a
            // downloaded chart is found here.
            return packageCache.GetPackage(new PackageIdentity(packageId, version, feed.Id), Extension, expectedPackageHash);
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(string packageId,
            IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            var (exactPackageId, versions) = await GetChartPackageIdAndVersions(packageId, cancellationToken);
            if (string.IsNullOrEmpty(exactPackageId))
                return new Dictionary<PackageVersionSearchOptions, PackageVersion>();

            // Each search option maps to its highest satisfying non-deprecated version, or null if
            // none fits. An empty searchOptions gives an empty dictionary, and duplicate options
            // make ToDictionary throw. PackageId is the caller's id, not the repository key.
            var filtered = versions.Where(d => !d.Deprecated);
            var allVersions = filtered.Select(d => d.Version).ToList();

            return searchOptions.ToDictionary(searchOption => searchOption,
                searchOption => allVersions.WhereNotNull()
                    .Where(searchOption.SatisfiesVersion)
                    .OrderByDescending(v => v)
                    .Select(v => new PackageVersion { Version = v, PackageId = packageId })
                    .FirstOrDefault());
        }
    }
}
