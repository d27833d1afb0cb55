/*
 * Reads from an npm registry: it searches packages, lists and filters versions, reads per-version
 * notes, picks the newest version per rule and downloads tarballs into the local package cache.
 * Each registry call builds a URL from the feed URI, sends a GET through a Polly retry policy,
 * treats 404 as an empty or missing result where that applies, and deserializes the JSON into the
 * small internal DTO classes at the end. Two HTTP clients are kept: one carries the feed's
 * credentials and one carries none. Tarball downloads use the unauthenticated client whenever the
 * tarball URL is not on the feed's own scheme and host. Failures are wrapped in an Exception
 * naming the feed.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Octopus.Core.Model.Npm;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Diagnostics;
using Octopus.Core.Http;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Polly;
using Polly.Retry;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Octopus.Core.Packages.Npm
{
    /// <summary>
    /// Feed adapter over one configured NpmFeed; all URLs, credentials and retry settings come from
    /// that feed object, so one instance serves exactly one feed.
    /// </summary>
    public class ExternalNpmPackageFeed : IPackageFeedWithLocalCache, IPackageFeed, IPackageFeedWithBatchedOperations
    {
        readonly NpmFeed feed;
        readonly IPackageCache packageCache;
        readonly IOctopusFileSystem fileSystem;
        /// <summary>
        /// Carries the feed's Basic or Bearer Authorization header on every request, including
        /// metadata, search and same-origin tarball downloads.
        /// </summary>
        readonly HttpClient client;
        /// <summary>
        /// Has no Authorization header; used for tarballs hosted on a different origin so the
        /// feed's credentials are not sent there.
        /// </summary>
        readonly HttpClient unauthenticatedClient;

        /// <summary>
        /// Both clients are built once here and reused for the life of the instance; credential
        /// changes on the feed object afterwards are not picked up.
        /// </summary>
        public ExternalNpmPackageFeed(NpmFeed feed, IPackageCache packageCache, IOctopusFileSystem fileSystem, IOctopusHttpClientFactory clientFactory)
        {
            Ensure.IsNotNull(feed);
            Ensure.IsNotNull(packageCache);
            Ensure.IsNotNull(fileSystem);
            Ensure.IsNotNull(clientFactory);

            this.feed = feed;
            this.packageCache = packageCache;
            this.fileSystem = fileSystem;
            client = CreateNpmHttpClient(clientFactory, feed.Username, feed.Password);
            unauthenticatedClient = clientFactory.CreateClient();
            // With an infinite timeout, a request ends only on completion, failure or the caller's
            // cancellation token.
            unauthenticatedClient.Timeout = Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// A non-blank username wins and yields Basic auth, with a null password encoded as an
        /// empty one (so the header value is the Base64 of "name:"); with no username, a non-blank
        /// password alone is sent as a Bearer token; with neither, no header is set.
        /// </summary>
        static HttpClient CreateNpmHttpClient(IOctopusHttpClientFactory clientFactory, string? username, SensitiveString? password)
        {
            var npmClient = clientFactory.CreateClient();

            // Same reason as the unauthenticated client: the caller's cancellation token is the
            // only time bound on npm requests.
            npmClient.Timeout = Timeout.InfiniteTimeSpan;

            if (!string.IsNullOrWhiteSpace(username))
            {
                // Username and password auth (Basic auth)
                var authBytes = Encoding.ASCII.GetBytes($"{username}:{password?.Value}");
                npmClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
            }
            else if (!string.IsNullOrWhiteSpace(password?.Value))
            {
                // Bearer token auth
                npmClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", password.Value);
            }

            return npmClient;
        }

        public bool SupportsDownloadOnAgent => true;

        /// <summary>
        /// Returns one page of search hits plus the registry-reported total, which may exceed the
        /// page length and is what callers page against.
        /// </summary>
        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            try
            {
                var searchUrl = BuildSearchUrl(term, skip, take);

                logger.Verbose("Executing NPM package search at {SearchUrl}", searchUrl);

                // A new policy per call; every exception from the lambda, including a non-success
                // status or a JSON failure, is retried.
                var retryPolicy = GenerateRetryPolicyAsync<NpmSearchResponse>();
                var searchResponse = await retryPolicy.ExecuteAsync(async retryCancellationToken =>
                {
                    var response = await client.GetAsync(searchUrl, retryCancellationToken);

                    // A 404 is turned into an empty result rather than an error, so it is not
                    // retried and the caller sees zero hits.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        logger.Information("No results found for search term '{SearchTerm}' in NPM feed {FeedId}", term, feed.Id);
                        return new NpmSearchResponse { Objects = Array.Empty<NpmSearchResult>(), Total = 0 };
                    }

                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsStringAsync(retryCancellationToken);

                    return JsonSerializer.Deserialize<NpmSearchResponse>(content) ?? throw new InvalidOperationException("Failed to deserialize NPM search response");
                }, cancellationToken);

                // Hits without a package object are dropped; a missing name becomes an empty
                // PackageId, and a missing version leaves LatestVersion null instead of failing
                // the parse.
                var packages = searchResponse.Objects
                    .Where(r => r.Package != null)
                    .Select(r => new PackageDescription
                    {
                        PackageId = r.Package!.Name ?? string.Empty,
                        Name = r.Package.Name,
                        Description = r.Package.Description,
                        LatestVersion = string.IsNullOrEmpty(r.Package.Version) ? null : VersionFactory.CreateSemanticVersion(r.Package.Version)
                    })
                    .ToArray();

                var totalResults = searchResponse.Total;

                logger.Information("Found {Count} packages for search term '{SearchTerm}' in NPM feed {FeedId}", packages.Length, term, feed.Id);

                return (packages, totalResults);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error searching for NPM packages with term '{SearchTerm}' in feed {FeedId}", term, feed.Id);
                // Every failure, including exhausted retries, surfaces as a plain Exception that
                // names the feed and keeps the original as InnerException.
                throw new Exception($"Unable to search for NPM packages from {GetDescription()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Versions are the keys of the registry document's "versions" map, parsed, sorted newest
        /// first, filtered by the search options and only then paged, so skip and take count
        /// filtered versions.
        /// </summary>
        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId, ILogger logger, PackageVersionSearchOptions searchOptions, CancellationToken cancellationToken, int skip = 0, int take = 30, bool includeReleaseNotes = false)
        {
            // Checked outside the try block, so this exception reaches the caller unwrapped.
            if (string.IsNullOrWhiteSpace(packageId))
                throw new InvalidOperationException("Package ID cannot be empty");

            try
            {
                var metadataUrl = BuildPackageMetadataUrl(packageId);

                logger.Verbose("Fetching NPM package versions from {MetadataUrl}", metadataUrl);

                var retryPolicy = GenerateRetryPolicyAsync<NpmPackageMetadata>();
                var metadata = await retryPolicy.ExecuteAsync(async retryCancellationToken =>
                {
                    var response = await client.GetAsync(metadataUrl, retryCancellationToken);

                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        logger.Information("NPM package {PackageId} not found in feed {FeedId}", packageId, feed.Id);
                        // A missing package yields an empty version map, so the method returns no
                        // versions and a total of 0.
                        return new NpmPackageMetadata { Versions = new Dictionary<string, NpmVersionInfo>() };
                    }

                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsStringAsync(retryCancellationToken);
                    return JsonSerializer.Deserialize<NpmPackageMetadata>(content) ?? throw new InvalidOperationException("Failed to deserialize NPM package metadata for " + packageId);
                }, cancellationToken);

                var versions = (metadata.Versions ?? new Dictionary<string, NpmVersionInfo>())
                    .Select(kvp =>
                    {
                        try
                        {
                            var version = VersionFactory.CreateSemanticVersion(kvp.Key);
                            // Publish time comes from the document's "time" map keyed by the same
                            // version string; a version absent from that map gets a null date.
                            var publishedDate = metadata.Time?.TryGetValue(kvp.Key, out var dateString) == true ? dateString : (DateTimeOffset?)null;
                            return new
                            {
                                Version = kvp.Key,
                                VersionObject = version,
                                VersionInfo = kvp.Value,
                                Published = publishedDate
                            };
                        }
                        catch (Exception ex)
                        {
                            // A key that fails semantic-version parsing is logged and becomes
                            // null, then dropped by the Where below, so one bad version does not
                            // fail the whole listing.
                            logger.Warning(ex, "Failed to parse NPM version {Version} for package {PackageId}", kvp.Key, packageId);
                            return null;
                        }
                    })
                    .Where(v => v != null)
                    .OrderByDescending(v => v!.VersionObject)
                    .ToList();

                var filteredVersions = versions
                    .Where(v => searchOptions.SatisfiesVersion(v!.VersionObject))
                    .ToList();

                // Counted before Skip and Take. Example: 10 parsable versions, 4 satisfying the
                // options, skip 2 and take 30 give 2 versions and a total of 4.
                var totalResults = filteredVersions.Count;

                var result = filteredVersions
                    .Skip(skip)
                    .Take(take)
                    .Select(v => new PackageVersion
                    {
                        PackageId = packageId,
                        Version = v!.VersionObject,
                        Published = v.Published,
                        Title = v.VersionInfo?.Name,
                        SizeBytes = null,
                        ReleaseNotes = null
                    })
                    .ToArray();

                return (result, totalResults);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error listing versions for NPM package {PackageId} in feed {FeedId}", packageId, feed.Id);
                throw new Exception($"Unable to list versions for NPM package {packageId} from {GetDescription()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns null for a missing package, a document without versions, or a version string not
        /// present as a key; only network, status or other thrown errors reach the catch.
        /// </summary>
        public async Task<PackageNotes?> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
        {
            try
            {
                var metadataUrl = BuildPackageMetadataUrl(packageId);

                logger.Verbose("Fetching NPM package notes from {MetadataUrl}", metadataUrl);

                var retryPolicy = GenerateRetryPolicyAsync<NpmPackageMetadata>();
                var metadata = await retryPolicy.ExecuteAsync(async retryCancellationToken =>
                {
                    var response = await client.GetAsync(metadataUrl, retryCancellationToken);

                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // Returning null here is not an exception, so a 404 ends the retry loop at
                        // once.
                        return null;
                    }

                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsStringAsync(retryCancellationToken);
                    // Unlike the other metadata calls, a null deserialization result is returned
                    // instead of thrown and is handled by the null check below.
                    return JsonSerializer.Deserialize<NpmPackageMetadata>(content);
                }, cancellationToken);

                if (metadata?.Versions == null)
                    return null;

                // Lookup is an exact string match against the registry's keys, so the version's
                // original text must match the published form; "1.0" will not find "1.0.0".
                var versionString = version.OriginalString ?? version.ToString();
                if (string.IsNullOrEmpty(versionString) || !metadata.Versions.TryGetValue(versionString, out var versionInfo))
                {
                    logger.Warning("Version {Version} not found for NPM package {PackageId}", version, packageId);
                    return null;
                }

                var publishedDate = metadata.Time?.TryGetValue(versionString, out var date) == true ? date : (DateTimeOffset?)null;

                // Description is the per-version description from the registry document; the
                // readme is not used.
                return new PackageNotes
                {
                    Description = versionInfo.Description,
                    ReleaseNotes = null,
                    Published = publishedDate
                };
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting notes for NPM package {PackageId} version {Version}", packageId, version);
                throw new Exception($"Unable to get notes for NPM package {packageId} version {version} from {GetDescription()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Downloads the metadata once and answers every version rule from that single version
        /// list.
        /// </summary>
        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>> GetLatestVersionPerVersionRule(string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            try
            {
                var metadataUrl = BuildPackageMetadataUrl(packageId);

                var retryPolicy = GenerateRetryPolicyAsync<NpmPackageMetadata>();
                var metadata = await retryPolicy.ExecuteAsync(async retryCancellationToken =>
                {
                    var response = await client.GetAsync(metadataUrl, retryCancellationToken);

                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // A missing package gives an empty list, so every rule maps to null.
                        return new NpmPackageMetadata { Versions = new Dictionary<string, NpmVersionInfo>() };
                    }

                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsStringAsync(retryCancellationToken);
                    return JsonSerializer.Deserialize<NpmPackageMetadata>(content) ?? throw new InvalidOperationException("Failed to deserialize NPM package metadata for " + packageId);
                }, cancellationToken);

                var allVersions = (metadata.Versions ?? new Dictionary<string, NpmVersionInfo>())
                    .Select(kvp =>
                    {
                        try
                        {
                            return VersionFactory.CreateSemanticVersion(kvp.Key);
                        }
                        catch
                        {
                            // Unparsable version keys are dropped silently here, without the
                            // warning ListVersions logs.
                            return null;
                        }
                    })
                    .Where(v => v != null)
                    .ToList();

                // ToDictionary throws if two search options are equal, and that surfaces through
                // the catch below as a wrapped Exception.
                return searchOptions.ToDictionary(searchOption => searchOption, searchOption =>
                {
                    // The highest version satisfying the rule wins, or null if none does. Example:
                    // versions 1.2.0, 2.0.0 and 2.1.0-beta with a rule accepting only 1.x give
                    // 1.2.0.
                    var matchingVersion = allVersions
                        .Where(v => searchOption.SatisfiesVersion(v!))
                        .OrderByDescending(v => v)
                        .FirstOrDefault();

                    return matchingVersion != null
                        ? new PackageVersion { Version = matchingVersion, PackageId = packageId }
                        : null;
                });
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to get latest versions for NPM package {packageId} from {GetDescription()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Two steps: fetch metadata to find the version's tarball URL, then stream that tarball
        /// into the package cache as a ".tgz" entry.
        /// </summary>
        public async Task<StoredPackage> DownloadPackageToLocalCache(string packageId, IVersion version, ITaskLog log, CancellationToken cancellationToken)
        {
            Ensure.IsNotNull(packageId);
            Ensure.IsNotNull(version);
            Ensure.IsNotNull(log);
            var packageIdentifier = new PackageIdentity(packageId, version, feed.Id);

            try
            {
                var metadataUrl = BuildPackageMetadataUrl(packageId);

                log.Verbose($"Fetching NPM package metadata from {metadataUrl}");

                var retryPolicy = GenerateRetryPolicyAsync<NpmPackageMetadata>();
                var metadata = await retryPolicy.ExecuteAsync(async retryCancellationToken =>
                {
                    var response = await client.GetAsync(metadataUrl, retryCancellationToken);
                    // There is no 404 case here; a missing package fails the status check and is
                    // retried like any other error before the wrapped exception is thrown.
                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsStringAsync(retryCancellationToken);
                    return JsonSerializer.Deserialize<NpmPackageMetadata>(content) ?? throw new InvalidOperationException("Failed to deserialize NPM package metadata for " + packageId);
                }, cancellationToken);

                // Requires the version's original text, since it must match a registry key
                // exactly; no ToString fallback is used here, unlike GetNotes.
                var versionString = version.OriginalString ?? throw new InvalidOperationException("Version string is null for package " + packageId);
                if (metadata.Versions == null || !metadata.Versions.TryGetValue(versionString, out var versionInfo))
                    throw new InvalidOperationException($"Version {version} not found for NPM package {packageId}");

                if (versionInfo.Dist?.Tarball == null)
                    throw new InvalidOperationException($"No tarball URL found for NPM package {packageId} version {version}");

                var tarballUrl = versionInfo.Dist.Tarball;
                // Same origin means the same scheme, host and port as the feed URI; for example,
                // an https feed with a tarball on another host, or on the same host over http,
                // uses the unauthenticated client.
                var tarballClient = IsSameOriginAsFeed(tarballUrl) ? client : unauthenticatedClient;

                log.Verbose($"Downloading NPM package from {tarballUrl}");

                // Each retry calls the cache's stream-creation method again and downloads the
                // whole tarball from the start.
                var retryPolicy2 = GenerateRetryPolicyAsync<StoredPackage>();
                var packageResult = await retryPolicy2.ExecuteAsync(async retryCancellationToken =>
                {
                    return await packageCache.CreateCachedPackageWithStream(packageIdentifier, ".tgz", async (stream, ct) =>
                    {
                        var response = await tarballClient.GetAsync(tarballUrl, ct);
                        response.EnsureSuccessStatusCode();
                        await response.Content.CopyToAsync(stream, ct);
                    }, retryCancellationToken);
                }, cancellationToken);

                log.Verbose($"Downloaded {packageResult} to Package Cache with SHA1 {packageResult.Hash}.");

                return packageResult;
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to download NPM package {packageIdentifier} from {GetDescription()}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Looks up the package only in the local cache, under the same identity and ".tgz"
        /// extension used by DownloadPackageToLocalCache, and never contacts the registry.
        /// </summary>
        public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(string packageId, IVersion version, string? expectedPackageHash, CancellationToken cancellationToken)
        {
            // Lets the method be async while doing synchronous work.
            await Task.CompletedTask;

            Ensure.IsNotNull(packageId);
            Ensure.IsNotNull(version);

            var packageIdentifier = new PackageIdentity(packageId, version, feed.Id);

            try
            {
                // Any exception from the cache lookup is swallowed and reported as not cached by
                // returning null.
                return packageCache.GetPackage(packageIdentifier, ".tgz", expectedPackageHash!);
            }
            catch
            {
                return null;
            }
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
        /// Returns false when either URL is not absolute, so a relative or malformed tarball URL
        /// always goes through the unauthenticated client.
        /// </summary>
        bool IsSameOriginAsFeed(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target))
                return false;
            if (!Uri.TryCreate(feed.FeedUri, UriKind.Absolute, out var feedUri))
                return false;

            // Comparing only SchemeAndServer ignores path and query, and the ordinal-ignore-case
            // comparison makes host casing irrelevant.
            return Uri.Compare(target, feedUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        string BuildPackageMetadataUrl(string packageId)
        {
            // Trailing slashes are trimmed so that joining with "/" never produces a double slash.
            var baseUri = feed.FeedUri?.TrimEnd('/');
            if (baseUri == null)
                throw new InvalidOperationException("Feed URI is not configured");

            var encodedName = Uri.EscapeDataString(packageId);
            return $"{baseUri}/{encodedName}";
        }

        /// <summary>
        /// Builds the registry's v1 search URL with skip as "from" and the capped take as "size".
        /// </summary>
        string BuildSearchUrl(string term, int skip, int take)
        {
            var baseUri = feed.FeedUri?.TrimEnd('/');
            if (baseUri == null)
                throw new InvalidOperationException("Feed URI is not configured");

            var searchBaseUri = baseUri;

            var encodedTerm = Uri.EscapeDataString(term);
            // Example: take 500 gives size 250, so a caller asking for more still gets at most 250
            // hits in one page.
            var limit = Math.Min(take, 250); // NPM search API limits to 250 results per request
            var searchUrl = $"{searchBaseUri}/-/v1/search?text={encodedTerm}&from={skip}&size={limit}";

            return searchUrl;
        }

        /// <summary>
        /// DownloadAttempts counts retries after the first call, with a constant delay between
        /// them. Example: 3 attempts and 10 seconds mean up to 4 calls spaced 10 seconds apart.
        /// </summary>
        AsyncRetryPolicy<T> GenerateRetryPolicyAsync<T>()
        {
            return Policy<T>
                .Handle<Exception>()
                .WaitAndRetryAsync(
                    feed.DownloadAttempts,
                    i => TimeSpan.FromSeconds(feed.DownloadRetryBackoffSeconds));
        }
    }

    /// <summary>
    /// Subset of a registry package document; the "versions" keys are the exact version strings
    /// that the lookups above match against.
    /// </summary>
    internal class NpmPackageMetadata
    {
        [JsonPropertyName("versions")]
        public Dictionary<string, NpmVersionInfo>? Versions { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        /// <summary>
        /// Maps version strings to publish times; this class defines no other meaning for its keys.
        /// </summary>
        [JsonPropertyName("time")]
        public Dictionary<string, DateTimeOffset>? Time { get; set; }
    }

    /// <summary>
    /// One entry of the "versions" map; only the fields read by this feed and the readme are
    /// mapped.
    /// </summary>
    internal class NpmVersionInfo
    {
        [JsonPropertyName("dist")]
        public NpmDistInfo? Dist { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("readme")]
        public string? Readme { get; set; }
    }

    /// <summary>
    /// The "dist" object of a version; the tarball URL may point to a host other than the feed.
    /// </summary>
    internal class NpmDistInfo
    {
        [JsonPropertyName("tarball")]
        public string? Tarball { get; set; }
    }

    /// <summary>
    /// Response of the v1 search endpoint; Total is the registry's count of all matches, not the
    /// number of objects in this page.
    /// </summary>
    internal class NpmSearchResponse
    {
        [JsonPropertyName("objects")]
        public NpmSearchResult[] Objects { get; set; }

        [JsonPropertyName("total")]
        public int Total { get; set; }
    }

    /// <summary>
    /// Wraps each search hit; Package may be absent, and such hits are skipped.
    /// </summary>
    internal class NpmSearchResult
    {
        [JsonPropertyName("package")]
        public NpmSearchPackage? Package { get; set; }
    }

    /// <summary>
    /// Package summary in a search hit; Version is the latest version the registry reports for the
    /// package.
    /// </summary>
    internal class NpmSearchPackage
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }
    }
}
