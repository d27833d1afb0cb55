/*
 * Reads images and tags from a Docker Registry HTTP API v2 endpoint for one configured Docker
 * feed, using an injected registry client for authenticated requests. Every registry URL is built
 * through FeedUri and FeedPath, so the v2 segment is added once whatever form the feed address
 * takes. Tag listing fetches every page of tags/list, turns each tag into a version with
 * ToVersion, then sorts, filters and pages the result in memory. GetNotes and GetPackage fetch one
 * manifest through GetManifest and read platform and creation details from either an OCI index or
 * manifest, or from a legacy v1Compatibility history entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Docker;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Packages.Docker
{
    public class DockerRegistryV2ImageFeed : IDockerRegistryImageFeed
    {
        public const string VersionPath = "v2";

        // OCI Media Types (RFC-compliant)
        // Application registries (Amazon ECR, Docker Hub, Azure) support relaxed media type checking
        // and accept both OCI and Docker v2.2 media types, but we only advertise OCI here
        // see https://specs.opencontainers.org/distribution-spec/#pull for details

        // Image Index - multi-platform manifests list
        private const string OciImageIndexMediaType = "application/vnd.oci.image.index.v1+json";

        // Image Manifest - single platform manifest
        private const string OciImageManifestMediaType = "application/vnd.oci.image.manifest.v1+json";

        /// <summary>
        /// Used for all authenticated registry calls; its raw HTTP client is also used directly by
        /// VerifyEndpointVersion.
        /// </summary>
        private readonly IDockerRegistryOAuthClient client;
        /// <summary>
        /// Supplies the base address, credentials and description; the same object is returned by
        /// GetConfiguration.
        /// </summary>
        private readonly DockerFeed feed;

        public DockerRegistryV2ImageFeed(IDockerRegistryOAuthClient client, DockerFeed feed)
        {
            this.client = client;
            this.feed = feed;
        }

        public bool SupportsDownloadOnAgent => true;

        public Uri FeedUri
        {
            get
            {
                // A feed URI may optionally include "/v2", e.g. "https://index.docker.io/v2" or "https://mirror.gcr.com/v2"
                var feedUri = feed.FeedUri.TrimEnd('/');
                var uri = new Uri(feed.FeedUri);
                if (!feedUri.EndsWith("/" + VersionPath))
                {
                    uri = uri.AddPath(VersionPath);
                }

                return uri;
            }
        }

        public async Task<PackageNotes> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
        {
            var notes = new PackageNotes();
            // The manifest is fetched outside the try block, so request failures propagate and
            // only malformed JSON is tolerated below.
            var manifest = await GetManifest(packageId, version, cancellationToken);

            var parsed = false;
            DateTimeOffset created = DateTimeOffset.MinValue;
            string platformInfo = null;

            try
            {
                var manifestObj = JObject.Parse(manifest);
                var mediaType = manifestObj.Value<string>("mediaType");

                // OCI image index - try to get platform info from manifests
                if (mediaType == OciImageIndexMediaType || mediaType == OciImageManifestMediaType)
                {
                    // The OCI branch never sets parsed, so Published stays null for these images
                    // and only a platform description is produced.
                    platformInfo = ExtractOciImagePlatformInfo(manifestObj);
                }
                else
                {
                    // legacy response handling (from docker registry v2)
                    var v1Compatible = (string)JObject.Parse(manifest).SelectToken("history[0].v1Compatibility");
                    // The v1Compatibility field is itself a JSON string and needs a second parse;
                    // if the history array or the field is absent, nothing is set.
                    if (v1Compatible != null)
                    {
                        var data = JObject.Parse(v1Compatible);
                        // Published is decided by this flag rather than by the MinValue default,
                        // so an unparseable or missing created value leaves it null.
                        parsed = DateTimeOffset.TryParse((string)data.SelectToken("created"), out created);
                        var arch = (string)data.SelectToken("architecture");
                        var os = (string)data.SelectToken("os");
                        // A missing os or architecture is interpolated as empty text, e.g. os
                        // "linux" with no architecture gives "Platform: linux ".
                        platformInfo = $"Platform: {os} {arch}";
                    }
                }
            }
            catch (JsonReaderException)
            {
            }

            // A JsonReaderException in either branch occurs before platformInfo or parsed is
            // assigned, so both stay at their defaults and the notes carry no date or description.
            notes.Published = parsed ? created : null;
            notes.Description = platformInfo;

            return notes;
        }

        public IFeed GetConfiguration()
        {
            return feed;
        }

        public string GetDescription()
        {
            return feed.GetDescription();
        }

        public async Task<Dictionary<string, PropertyValue>> AdditionalVariables(string packageId, IVersion version, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // A new contributor is built on each call with the caller's task log, and the
            // variables come entirely from it.
            return await new DockerAdditionalVariablesContributor(client, taskLog).Contribute(feed, packageId, version, cancellationToken);
        }

        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            // Lower-casing both sides makes the match case-insensitive; an empty or
            // whitespace-only term matches every repository.
            var normalizedRepositorySearchTerm = term.ToLower().Trim();

            // Repositories are filtered before Skip and Take, so paging applies to matching names
            // rather than to the raw catalogue.
            var repositories = await client.GetAll(FeedUri, feed.GetCredentials(), cancellationToken)
                .Where(repository => repository.ToLower().Contains(normalizedRepositorySearchTerm))
                .Skip(skip)
                .Take(take)
                .Select(repository => new PackageDescription { PackageId = repository, Name = repository })
                .ToArrayAsync(cancellationToken);

            // The reported total is the page length, not the count of all matches, e.g. 45 matches
            // with take 30 reports 30.
            return (repositories, repositories.Length);
        }

        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId, ILogger logger, PackageVersionSearchOptions searchOptions, CancellationToken cancellationToken, int skip = 0, int take = 30, bool includeReleaseNotes = false)
        {
            // n=1000 asks for up to 1000 tags per page and GetAllPages gathers every page, so the
            // whole tag list is loaded before any filtering.
            var tagsData = await client.GetAllPages(FeedPath($"{packageId}/tags/list?n=1000"), feed.GetCredentials(), cancellationToken);

            // Pages without a tags array contribute nothing; tags that are not valid Docker tags
            // or fail the search options are dropped by ToVersion.
            var matchingVersions = tagsData
                .SelectMany(x => JObject.Parse(x).SelectToken("tags")?.TryToList<string>() ?? new List<string>())
                .Select(strVersion => ToVersion(strVersion, searchOptions))
                .WhereNotNull()
                .ToArray();
            // Sorting happens after filtering and before paging, so skip 30, take 30 returns the
            // 31st to 60th highest matching versions.
            var versions = matchingVersions
                .OrderByDescending(v => v)
                .Skip(skip)
                .Take(take)
                .Select(v => new PackageVersion { Version = v, PackageId = packageId })
                .ToArray();

            // The total is the number of matching tags, not the size of this page.
            return (versions, matchingVersions.Length);
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            var tagsData = await client.GetAllPages(FeedPath($"{packageId}/tags/list?n=1000"), feed.GetCredentials(), cancellationToken);

            // This query is deferred, so the tag pages are parsed again for each search option
            // below.
            var versions = tagsData
                .SelectMany(x => JObject.Parse(x).SelectToken("tags")?.TryToList<string>() ?? new List<string>());

            // Each option maps to its highest matching version, or to null when no tag matches;
            // duplicate options make ToDictionary throw.
            return searchOptions.ToDictionary(searchOption => searchOption, searchOption => versions.Select(strVersion => ToVersion(strVersion, searchOption))
                .WhereNotNull()
                .OrderByDescending(v => v)
                .Select(version => new PackageVersion { Version = version, PackageId = packageId })
                .FirstOrDefault());
        }

        public IPackage GetPackage(string packageId, IVersion version, CancellationToken cancellationToken)
        {
            // Blocks on the async manifest fetch because this member is synchronous.
            var manifest = GetManifest(packageId, version, cancellationToken).GetAwaiter().GetResult();

            // The parsing mirrors GetNotes with the same date and platform rules, and the result
            // is returned as a DockerImage that uses the id as its title.
            var parsed = false;
            DateTimeOffset created = DateTimeOffset.MinValue;
            string platformInfo = null;

            try
            {
                var manifestObj = JObject.Parse(manifest);
                var mediaType = manifestObj.Value<string>("mediaType");

                // OCI image index - try to get platform info from manifests
                if (mediaType == OciImageIndexMediaType || mediaType == OciImageManifestMediaType)
                {
                    platformInfo = ExtractOciImagePlatformInfo(manifestObj);
                }
                else
                {
                    // legacy response handling (from docker registry v2)
                    var v1Compatible = (string)JObject.Parse(manifest).SelectToken("history[0].v1Compatibility");
                    if (v1Compatible != null)
                    {
                        var data = JObject.Parse(v1Compatible);
                        parsed = DateTimeOffset.TryParse((string)data.SelectToken("created"), out created);
                        var arch = (string)data.SelectToken("architecture");
                        var os = (string)data.SelectToken("os");
                        platformInfo = $"Platform: {os} {arch}";
                    }
                }
            }
            catch (JsonReaderException)
            {
            }

            return new DockerImage { PackageId = packageId, Title = packageId, Version = version, Published = parsed ? created : null, Description = platformInfo };
        }

        private Uri FeedPath(string path)
        {
            // All registry paths resolve under FeedUri, so they include the v2 segment.
            return FeedUri.AddPath(path);
        }

        public bool VerifyEndpointVersion()
        {
            // An empty path probes the v2 root itself; the raw HttpClient is used, so no feed
            // credentials are passed, and only the response header decides the result.
            using (var request = new HttpRequestMessage(HttpMethod.Get, FeedPath(string.Empty)))
            using (var response = client.Client.SendAsync(request).GetAwaiter().GetResult())
            {
                // Contains compares whole header values, so one must be exactly registry/2.0; a
                // missing header returns false.
                if (response.Headers.TryGetValues("Docker-Distribution-Api-Version", out var apiVersion)
                    && apiVersion.Contains("registry/2.0"))
                {
                    // this specific version of the Docker Registry API is desired.
                    return true;
                }

                return false;
            }
        }

        private IVersion ToVersion(string strVersion, PackageVersionSearchOptions searchOptions)
        {
            // Returns null rather than throwing so callers can drop unusable tags with
            // WhereNotNull.
            var v = VersionFactory.TryCreateDockerTag(strVersion);
            if (v == null)
                return null;

            if (!searchOptions.SatisfiesVersion(v))
                return null;

            return v;
        }

        private async Task<string> GetManifest(string packageId, IVersion version, CancellationToken cancellationToken)
        {
            // Accept OCI media types first, with a fallback for anything else
            var headers = new Dictionary<string, IEnumerable<string>>
            {
                {
                    "Accept", new[]
                    {
                        // OCI - preferred
                        OciImageIndexMediaType,    // OCI Image Index (multi-platform)
                        OciImageManifestMediaType, // OCI Image Manifest (single platform)

                        // Fallback: accept anything
                        "*/*"
                    }
                }
            };

            // The version's string form becomes the manifest reference, e.g.
            // .../v2/myapp/manifests/1.2.0; the headers ask for the OCI types first, then
            // anything.
            return await this.client.Get(FeedPath($"{packageId}/manifests/{version}"), feed.GetCredentials(), headers, cancellationToken);
        }

        private string ExtractOciImagePlatformInfo(JObject manifest)
        {
            // Check if this is an OCI image index with manifests for multiple platforms
            var manifests = manifest.Value<JArray>("manifests");
            // Only an OCI index carries a manifests array; a single-platform OCI manifest has none
            // and yields null.
            if (manifests?.Count > 0)
            {
                // Entries whose architecture is "unknown" are skipped; entries with no platform
                // object pass this filter.
                var platforms = manifests
                    .Where(m => m.Value<JObject>("platform")?.Value<string>("architecture") != "unknown")
                    .Select(m =>
                    {
                        var platform = m.Value<JObject>("platform");
                        var arch = platform?.Value<string>("architecture");
                        var os = platform?.Value<string>("os");
                        // With both os and arch missing this gives " ", which the whitespace check
                        // drops; a single missing value still leaves a non-blank entry.
                        return $"{os} {arch}";
                    })
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToArray();

                if (platforms.Length > 0)
                {
                    // For example, one entry gives "Platform: linux amd64", and two give
                    // "Multi-platform: linux amd64, linux arm64".
                    return platforms.Length == 1
                        ? $"Platform: {platforms[0]}"
                        : $"Multi-platform: {string.Join(", ", platforms)}";
                }
            }

            return null;
        }
    }
}
