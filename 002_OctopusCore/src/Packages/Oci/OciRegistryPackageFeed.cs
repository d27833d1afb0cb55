/*
 * Adapts an OCI registry feed to the package-feed interfaces. It derives an HTTP or HTTPS base URI
 * from the configured feed address and passes search, version listing, notes, download and cache
 * lookups to the registry client along with the feed's credentials. Version data comes back as
 * JSON documents whose "tags" arrays are parsed into Docker-tag versions, filtered by search
 * options and ordered newest first. Downloads go to a throwaway temp directory and are copied into
 * the package cache, and that directory is then deleted whether the copy succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Packages.Docker;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Octopus.Core.Packages.Oci
{
    public class OciRegistryPackageFeed : IPackageFeedWithLocalCache, IPackageFeed, IPackageFeedWithBatchedOperations
    {
        /// <summary>
        /// Leading path segment of the registry API; FeedUri inserts it when the configured
        /// address's path does not already start with it.
        /// </summary>
        private const string VersionPath = "v2";
        private readonly Model.Oci.OciRegistryFeed registry;
        private readonly IPackageCache packageCache;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IOciRegistryClient ociRegistryClient;

        public OciRegistryPackageFeed(
            Model.Oci.OciRegistryFeed registry,
            IPackageCache packageCache,
            IOctopusFileSystem fileSystem,
            IOciRegistryClient ociRegistryClient)
        {
            this.registry = registry;
            this.packageCache = packageCache;
            this.fileSystem = fileSystem;
            this.ociRegistryClient = ociRegistryClient;
        }

        public bool SupportsDownloadOnAgent => true;

        /// <summary>
        /// Recomputed on every access. A configured address whose path is "charts" becomes the
        /// chosen scheme plus the host authority plus "/v2/charts", while a path that already
        /// starts with "v2" is kept unchanged.
        /// </summary>
        public Uri FeedUri
        {
            get
            {
                // The trailing slash is trimmed only for this host check; the host decides between
                // http and https.
                var urlScheme = BuildScheme(IsPlainHttp(registry.FeedUri.TrimEnd('/')));
                var scheme = urlScheme + Uri.SchemeDelimiter;
                // The feed's OCI scheme prefix is swapped for the chosen web scheme so that Uri
                // can parse the address.
                var result = new Uri(registry.FeedUri.Replace(Model.Oci.OciRegistryFeed.OciScheme, scheme));
                var segments = result.AbsolutePath.Trim('/');

                if (!segments.StartsWith(VersionPath))
                {
                    // The URI is rebuilt from the authority alone, so the version segment comes
                    // first and the original path is appended after it.
                    result = new Uri(scheme + result.Authority).AddPath(VersionPath);
                    if (!string.IsNullOrWhiteSpace(segments))
                    {
                        result = result.AddPath(segments);
                    }
                }

                return result;
            }
        }

        private Uri FeedPath(string path) => FeedUri.AddPath(path);
        
        /// <summary>
        /// The host name comparison ignores case, and only the name "localhost" selects plain HTTP.
        /// </summary>
        private static bool IsPlainHttp(string uri) => new Uri(uri).Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

        private static string BuildScheme(bool isPlainHttp) => isPlainHttp ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;

        public async Task<(PackageDescription[], int)> SearchPackages(
            string term,
            ILogger logger,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30)
        {
            // Docker Hub's registry host refuses catalogue searches, so this throws before any
            // request is made.
            if (FeedUri.Host.Equals("registry-1.docker.io"))
            {
                // https://stackoverflow.com/a/51119115/1809508
                throw new DockerRegistrySearchNotSupportedException("DockerHub does not support searching OCI feeds. Enter the full image name to select a package (eg. 'octopusdeploy/kubernetes-agent') or confirm correct feed configuration.");
            }

            // Matching is a case-insensitive substring test on repository names, and an empty term
            // matches every repository. Paging is applied after the filter.
            var normalizedRepositorySearchTerm = term.ToLower().Trim();

            var searchResults =
                await ociRegistryClient
                    .ListPackages(FeedUri, registry.GetCredentials(), cancellationToken)
                    .Where(repository => repository.ToLower().Contains(normalizedRepositorySearchTerm))
                    .Skip(skip)
                    .Take(take)
                    .Select(repository => new PackageDescription
                    {
                        PackageId = repository,
                        Name = repository
                    })
                    .ToArrayAsync(cancellationToken);

            // The count returned is the length of this page, not the total number of matching
            // repositories.
            return (searchResults, searchResults.Length);
        }

        public async Task<(PackageVersion[], int)> ListVersions(
            string packageId,
            ILogger logger,
            PackageVersionSearchOptions searchOptions,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool includeReleaseNotes = false)
        {
            // Each returned string is parsed as a JSON document, and a document without a "tags"
            // token contributes no versions.
            var feedVersions = await ociRegistryClient.ListVersions(FeedUri, packageId, registry.GetCredentials(), cancellationToken);
            var matchingVersions = feedVersions
                .SelectMany(x => JObject.Parse(x).SelectToken("tags")?.TryToList<string>() ?? new List<string>())
                .Select(strVersion =>
                {
                    // Tags that do not parse as Docker-tag versions are dropped, as are versions
                    // that fail the caller's search options.
                    var version = VersionFactory.TryCreateDockerTag(strVersion);
                    if (version == null) return null;
                    if (!searchOptions.SatisfiesVersion(version)) return null;
                    return version;
                })
                .WhereNotNull()
                .ToArray();
            // Paging is applied after sorting newest first, so skip 30 and take 30 return the 31st
            // to 60th newest matching tags.
            var versions = matchingVersions
                .OrderByDescending(v => v)
                .Skip(skip)
                .Take(take)
                .Select(version => new PackageVersion
                {
                    Version = version,
                    PackageId = packageId
                }).ToArray();
            // The count is the number of matching tags, not the size of this page.
            return (versions, matchingVersions.Length);
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(
            string packageId,
            IEnumerable<PackageVersionSearchOptions> searchOptions,
            CancellationToken cancellationToken)
        {
            var feedVersions = await ociRegistryClient.ListVersions(FeedUri, packageId, registry.GetCredentials(), cancellationToken);
            // The list is sorted newest first once, so the FirstOrDefault call for each rule picks
            // the highest version that satisfies it.
            var foundVersions = feedVersions
                .SelectMany(x => JObject.Parse(x).SelectToken("tags")?.TryToList<string>() ?? new List<string>())
                .Select(VersionFactory.TryCreateDockerTag)
                .WhereNotNull()
                .OrderDescending()
                .ToList();

            // A rule with no satisfying version maps to null. Rules that compare equal as
            // dictionary keys make ToDictionary throw.
            return searchOptions.ToDictionary(
                searchOption => searchOption,
                searchOption =>
                {
                    var foundVersion = foundVersions
                        .Where(searchOption.SatisfiesVersion)
                        .Select(ver => new PackageVersion
                        {
                            PackageId = packageId,
                            Version = ver
                        })
                        .FirstOrDefault();

                    return foundVersion;
                });
        }

        /// <summary>
        /// Notes only confirm that the version exists: the method returns null when the registry
        /// reports no such version, and empty notes otherwise.
        /// </summary>
        public async Task<PackageNotes?> GetNotes(
            string packageId,
            IVersion version,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            var credentials = registry.GetCredentials();
            var (foundVersion, _) =
                await ociRegistryClient.GetPackageDetails(FeedUri, packageId, version, credentials, cancellationToken);

            if (foundVersion == null)
            {
                return null;
            }

            return PackageNotes.Empty;
        }

        public IFeed GetConfiguration()
        {
            return registry;
        }

        public string GetDescription()
        {
            return registry.GetDescription();
        }

        public async Task<StoredPackage> DownloadPackageToLocalCache(
            string packageId,
            IVersion version,
            ITaskLog log,
            CancellationToken cancellationToken)
        {
            // The details lookup supplies the parsed version and the file extension that the
            // download and the cache entry both rely on.
            var credentials = registry.GetCredentials();
            var (parsedVersion, extension) =
                await ociRegistryClient.GetPackageDetails(FeedUri, packageId, version, credentials, cancellationToken);

            // A "N"-format GUID has 32 hex characters, and Substring(8) keeps the last 24 as the
            // directory name.
            var tempDirectory = Path.Combine(Path.GetTempPath(), "oci", Guid.NewGuid().ToString("N").Substring(8));
            fileSystem.EnsureDirectoryExists(tempDirectory);
            try
            {
                var downloadedPackageFile =
                    await ociRegistryClient.DownloadPackage(
                        FeedUri,
                        packageId,
                        version,
                        extension,
                        parsedVersion,
                        tempDirectory,
                        credentials,
                        log,
                        cancellationToken
                    );

                // A file whose name lacks the expected extension is rejected, and the catch block
                // still removes the temp directory.
                if (!downloadedPackageFile.EndsWith(extension))
                {
                    throw new ControlledFailureException($"Unexpected chart package format {downloadedPackageFile}. Expected {extension} file");
                }

                // The cache chooses the target path and calls back to fill it; the callback copies
                // the temporary download into that path.
                var storedPackage = await packageCache.CreateCachedPackageWithFile(
                    new PackageIdentity(packageId, version, registry.Id),
                    extension,
                    async (filePath, ct) =>
                    {
                        await using var fr = File.OpenRead(downloadedPackageFile);
                        await using var sw = File.OpenWrite(filePath);
                        await fr.CopyToAsync(sw, ct);
                    },
                    cancellationToken);

                // Deletion is retried three times and any remaining failure is ignored, so a
                // cleanup problem does not replace the stored package or the original exception.
                await fileSystem.DeleteDirectoryAsync(tempDirectory, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
                return storedPackage;
            }
            catch
            {
                await fileSystem.DeleteDirectoryAsync(tempDirectory, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
                throw;
            }
        }

        public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(
            string packageId,
            IVersion version,
            string expectedPackageHash,
            CancellationToken cancellationToken)
        {
            // Any failure here, including an unreachable registry during the details lookup,
            // yields null and is treated as "not cached".
            try
            {
                var credentials = registry.GetCredentials();
                var (_, extension) =
                    await ociRegistryClient.GetPackageDetails(FeedUri, packageId, version, credentials, cancellationToken);

                // The cache entry is keyed by package id, version and feed id together with the
                // extension, and the expected hash is passed through to the cache lookup.
                return packageCache.GetPackage(new PackageIdentity(packageId, version, registry.Id), extension, expectedPackageHash);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
