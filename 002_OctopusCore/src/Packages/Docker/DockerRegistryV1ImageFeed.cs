/*
 * Implements the Docker Registry v1 API as a package feed: searching images, listing tags as
 * versions, reading image descriptions and checking that an endpoint speaks v1. Registry calls
 * build their URI by appending a path to FeedUri, which guarantees a trailing v1 segment. They go
 * through the shared OAuth client with the feed's credentials. When the feed points at Docker
 * Hub's index host, searches, notes and version lookups first run a credential check against
 * Docker Hub's token service. Tag lists are parsed into Docker tag versions, sorted newest first,
 * then filtered and paged in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Octopus.Variables;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Tentacle.Contracts;
using Octopus.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Http;
using Octopus.TinyTypes;
using Serilog;

namespace Octopus.Core.Packages.Docker
{
    public class DockerRegistrySearchNotSupportedException : ControlledFailureException
    {
        public DockerRegistrySearchNotSupportedException(string message) : base(message) { }

        /// <summary>
        /// Throws at once, with a message built from the request URI and response body, so the
        /// declared return value is never produced.
        /// </summary>
        public static DockerRegistrySearchNotSupportedException NotFound(string uri, string response)
        {
            throw new DockerRegistrySearchNotSupportedException($"Error performing request to {uri}. The endpoint returned Not Found with content {response}");
        }
    }

    public class DockerRegistryV1ImageFeed : IDockerRegistryImageFeed, IPackageFeedWithContributedVariables, IPackageFeedWithBatchedOperations, IContainerRegistryPackageFeed
    {
        public const string VersionPath = "v1";
        /// <summary>
        /// Docker Hub's legacy index host. FeedUri is compared against it to decide when to run
        /// CheckAuthentication, and the resolver uses it to pin such feeds to v1.
        /// </summary>
        public const string DockerHubV1Registry = "index.docker.io";
        public const string DockerHubV2Registry = "registry-1.docker.io";
        private const string DockerHubAuthEndpoint = "https://auth.docker.io/token?service=registry.docker.io&scope=registry:*";

        private readonly IDockerRegistryOAuthClient client;
        private readonly DockerFeed feed;
        /// <summary>
        /// When false, a search term with exactly one slash is treated as a repository name and
        /// resolved by a tag lookup instead of the search endpoint.
        /// </summary>
        private readonly bool enableFullyQualifiedImageSearch;

        public DockerRegistryV1ImageFeed(IDockerRegistryOAuthClient client, DockerFeed feed, bool enableFullyQualifiedImageSearch = false)
        {
            this.client = client;
            this.feed = feed;
            this.enableFullyQualifiedImageSearch = enableFullyQualifiedImageSearch;
        }

        public Uri FeedUri
        {
            get
            {
                // A missing URI fails here, before any request is made, because every FeedPath
                // call goes through this getter.
                if (string.IsNullOrWhiteSpace(feed.FeedUri))
                    throw new Exception("Docker feed " + feed.Name + " uri is not set");

                // The trailing slash is trimmed only for the suffix check; the Uri itself is built
                // from the untrimmed string. For example, a URI ending in /v1/ is kept as is,
                // while one ending in /registry/ gets v1 appended.
                var originalFeedUri = feed.FeedUri.TrimEnd('/');

                var path = new Uri(feed.FeedUri);
                if (!originalFeedUri.EndsWith($"/{VersionPath}"))
                    path = path.AddPath(VersionPath);

                return path;
            }
        }

        public bool SupportsDownloadOnAgent => true;

        Uri FeedPath(string path)
        {
            return FeedUri.AddPath(path);
        }

        public string GetDescription()
        {
            return feed.GetDescription();
        }

        public async Task<Dictionary<string, PropertyValue>> AdditionalVariables(string packageId, IVersion version, ITaskLog log, CancellationToken cancellationToken)
        {
            return await new DockerAdditionalVariablesContributor(client, log)
                .Contribute(feed, packageId, version, cancellationToken);
        }

        public async Task<PackageNotes> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
        {
            // Docker Hub feeds have their credentials checked before the lookup. Other registries
            // go straight to GetRepository, whose fallback image gives a null description when no
            // exact match is found.
            if (FeedUri.Host.Equals(DockerHubV1Registry))
                CheckAuthentication(cancellationToken);
            var image = await GetRepository(packageId, cancellationToken);
            return new PackageNotes
            {
                Description = image.Description,
            };
        }

        public IFeed GetConfiguration()
        {
            return feed;
        }

        /// <summary>
        /// Runs synchronously against Docker Hub's token endpoint. Only an OAuth failure, thrown
        /// directly or as the inner exception, becomes an unauthorised error; any other exception
        /// is swallowed and the caller carries on.
        /// </summary>
        public void CheckAuthentication(CancellationToken cancellationToken)
        {
            try
            {
                client.Get(new Uri(DockerHubAuthEndpoint), feed.GetCredentials(), cancellationToken).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                if (ex is DockerOAuthException || ex.InnerException is DockerOAuthException)
                    throw new Exception("401 - Unauthorized. Please check credentials.");
            }
        }

        public async Task<ValueTuple<PackageDescription[], int>> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            if (string.IsNullOrWhiteSpace(term))
                throw new InvalidOperationException("Please supply a search term");
            if (FeedUri.Host.Equals(DockerHubV1Registry))
                CheckAuthentication(cancellationToken);
            // With the flag off, a two-segment term like owner/image is checked as an exact
            // repository. A term with one segment, or three or more, uses the search endpoint.
            if (!enableFullyQualifiedImageSearch && term.Split('/').Length == 2)
            {
                return await SearchRepository(term, cancellationToken);
            }
            // Converts the offset into the registry's one-based page number: skip 60 with take 30
            // gives page 3. A skip that is not a multiple of take rounds down, so skip 45 gives
            // page 2.
            var page = skip / take + 1;

            var results = await client.Get(FeedPath($"search?q={term}&page={page}&n={take}"), feed.GetCredentials(), cancellationToken);
            var results2 = JObject.Parse(results);

            // The total comes from the response's num_results field, not from the length of this
            // page.
            return new ValueTuple<PackageDescription[], int>(
                ((JArray)results2["results"])
                .Select(JTokenToDockerDescription)
                .ToArray(),
                (int)results2["num_results"]);
        }

        /// <summary>
        /// Only whether the tag listing succeeds matters; its contents are discarded. Success
        /// yields a single result named after the term, and any exception yields an empty result
        /// with a total of 0.
        /// </summary>
        public async Task<ValueTuple<PackageDescription[], int>> SearchRepository(string term, CancellationToken cancellationToken)
        {
            try
            {
                await client.GetAll(FeedPath($"repositories/{term.Trim()}/tags"), feed.GetCredentials(), cancellationToken).ToListAsync(cancellationToken);
                return new ValueTuple<PackageDescription[], int>(new[]
                {
                    new PackageDescription
                    {
                        Name = term,
                        PackageId = term,
                    }
                }, 1);
            }
            catch
            {
                return new ValueTuple<PackageDescription[], int>(Array.Empty<PackageDescription>(), 0);
            }
        }

        public async Task<ValueTuple<PackageVersion[], int>> ListVersions(string packageId, ILogger logger, PackageVersionSearchOptions searchOptions, CancellationToken cancellationToken, int skip = 0, int take = 30, bool includeReleaseNotes = false)
        { 
            // Tags arrive sorted newest first, and filtering happens before paging. So skip 0 with
            // take 30 returns the 30 highest matching versions.
            var versions = await FetchAllPackageVersions(packageId, cancellationToken);

            var matchingVersions = versions
                .WhereNotNull()
                .Where(p => searchOptions.SatisfiesVersion(p.Version))
                .ToArray();
            var packageVersions = matchingVersions
                .Skip(skip)
                .Take(take)
                .ToArray();

            // The total is the number of matching tags, not the size of this page. For example,
            // 100 matches with take 30 report 100.
            return new ValueTuple<PackageVersion[], int>(packageVersions, matchingVersions.Length);
        }

        private async Task<IEnumerable<PackageVersion>> FetchAllPackageVersions(string packageId, CancellationToken cancellationToken)
        {
            if (FeedUri.Host.Equals(DockerHubV1Registry))
                CheckAuthentication(cancellationToken);
            var results = await client.Get(FeedPath($"/repositories/{packageId}/tags"), feed.GetCredentials(), cancellationToken);
            
            // TryCreateDockerTag returns null for tag names it cannot parse, and those are
            // dropped, so such tags never appear as versions.
            var versions = JArray.Parse(results)
                .Select(j => VersionFactory.TryCreateDockerTag(((JValue)j["name"]).Value!.ToString()))
                .WhereNotNull()
                .OrderByDescending(v => v);
            // The sequence is lazy, so each enumeration repeats the tag parsing and sort. The HTTP
            // response has already been read.
            return versions.Select(version => new PackageVersion { Version = version, PackageId = packageId });
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            // The tag list is fetched once and shared by every rule, and each rule maps to the
            // highest version it accepts. A duplicate rule in searchOptions makes ToDictionary
            // throw.
            var packageVersions = await FetchAllPackageVersions(packageId, cancellationToken);
            var versions = packageVersions.WhereNotNull().ToArray();

            return searchOptions.ToDictionary(searchOption => searchOption, searchOption =>
                versions
                    .Where(p => searchOption.SatisfiesVersion(p.Version))
                    .WhereNotNull()
                    .MaxBy(p => p.Version));
        }

        /// <summary>
        /// A missing is_official counts as false, and a missing description stays null. An official
        /// image keeps its plain name as PackageId but gets an (official) suffix in Name, so nginx
        /// becomes nginx (official).
        /// </summary>
        private PackageDescription JTokenToDockerDescription(JToken jtoken)
        {
            var name = ((JValue)jtoken["name"]).Value!.ToString();
            var isOfficial = (bool?)((JValue)jtoken["is_official"])?.Value ?? false;
            var description = ((JValue)jtoken["description"])?.Value?.ToString();
            var titleOfficial = name;
            if (isOfficial)
                titleOfficial = titleOfficial + " (official)";

            return new PackageDescription
            {
                PackageId = name,
                Name = titleOfficial,
                Description = description,
            };
        }

        /// <summary>
        /// Uses the same field mapping as JTokenToDockerDescription and produces the DockerImage
        /// that GetRepository returns for notes.
        /// </summary>
        private DockerImage JTokenToDockerImage(JToken jtoken)
        {
            var name = ((JValue)jtoken["name"]).Value!.ToString();
            var isOfficial = (bool?)((JValue)jtoken["is_official"])?.Value ?? false;
            var description = ((JValue)jtoken["description"])?.Value?.ToString();
            var titleOfficial = name;
            if (isOfficial)
                titleOfficial = titleOfficial + " (official)";

            return new DockerImage
            {
                PackageId = name,
                Title = titleOfficial,
                Description = description,
                Version = VersionFactory.CreateDockerTag("0.0.0"), // This is needed for the docker web library but is not used anywhere else yet.
            };
        }

        private async Task<DockerImage> GetRepository(string packageId, CancellationToken cancellationToken)
        {
            //This is the most shitiest way possible to get a repo, but...
            //this api is fucked, surprised everything isn't on fire:
            //https://docs.docker.com/reference/api/registry/#modification-operations-on-any-image-on-the-host
            var n = 5;
            // Searches pages 1 to 4 with page sizes 5, 15, 25 and 35, returning the first result
            // whose name equals packageId, ignoring case. If none does, a bare image with only the
            // id and title is returned instead of an error.
            var page = 1;
            while (page < 5)
            {
                var result = await client.Get(FeedPath($"search?q={packageId}&page={page++}&n={n}"), feed.GetCredentials(), cancellationToken);
                var resultJObject = JObject.Parse(result);
                var results = (JArray)resultJObject["results"];
                foreach (var repo in results)
                {
                    var name = ((JValue) repo["name"]).Value!.ToString();
                    if (name.Equals(packageId, StringComparison.OrdinalIgnoreCase))
                        return JTokenToDockerImage(repo);
                }
                n = n + 10;
            }
            return new DockerImage
            {
                PackageId = packageId,
                Title = packageId,
            };
        }

        /// <summary>
        /// The resolver's ping uses this to decide whether a URL speaks v1. The request goes
        /// through the client's underlying HttpClient without feed credentials and blocks
        /// synchronously; a non-success status means not v1.
        /// </summary>
        public bool VerifyEndpointVersion()
        {
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, FeedPath("_ping"));
            using var responseMessage = client.Client.SendAsync(httpRequestMessage, CancellationToken.None).GetAwaiter().GetResult();

            if (!responseMessage.IsSuccessStatusCode)
            {
                return false;
            }

            // Doing a true check here is a bit difficult due to use of x-user and x-password headers for non official docker registries
            //  which aren't supported due to releasing security vulnerabilities
            return responseMessage.Headers.TryGetValues("X-Docker-Registry-Version", out _);
        }
    }
}
