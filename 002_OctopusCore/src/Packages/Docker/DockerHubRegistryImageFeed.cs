using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Docker;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Packages.Docker
{
    /// <summary>
    /// Composite DockerHub feed: search, notes and additional variables go to the v1 feed, while
    /// version listing goes to the v2 feed.
    /// </summary>
    public class DockerHubRegistryImageFeed : IDockerRegistryImageFeed
    {
        private readonly DockerFeed feedDetails;
        private readonly IDockerRegistryImageFeed dockerHubV1Feed;
        private readonly DockerRegistryV2ImageFeed dockerHubV2Feed;

        public DockerHubRegistryImageFeed(DockerFeed feedDetails,
                                          DockerRegistryOAuthClient jwtTokenClient,
                                          DockerHubRegistryV2ApiClient oauthTokenClient)
        {
            this.feedDetails = feedDetails;
            dockerHubV1Feed = new DockerRegistryV1ImageFeed(jwtTokenClient, feedDetails, enableFullyQualifiedImageSearch: true);
            dockerHubV2Feed = new DockerRegistryV2ImageFeed(oauthTokenClient, feedDetails);
        }

        public bool SupportsDownloadOnAgent => true;
        public Uri FeedUri => new Uri(feedDetails.FeedUri);

        public async Task<(PackageDescription[], int)> SearchPackages(string term,
                                                                      ILogger logger,
                                                                      CancellationToken cancellationToken,
                                                                      int skip = 0,
                                                                      int take = 30)
        {
            // We use the V1 feed for this method (mirroring Dockerhub docker cli)
            // https://github.com/docker/cli/blob/c97ba43f8fda4d684888a63d062339cd9bacc71d/cli/command/search.go#L103
            // Dockerhub removed most of the search functionality from their v2 endpoint because it is such a high traffic endpoint
            // https://www.docker.com/changelog/new-docker-hub-api-endpoints
            return await dockerHubV1Feed.SearchPackages(term, logger, cancellationToken, skip, take);
        }

        /// <summary>
        /// Image IDs without a slash are prefixed, e.g. "nginx" becomes "library/nginx", before
        /// querying v2.
        /// </summary>
        public async Task<(PackageVersion[], int)> ListVersions(string packageId,
                                                                ILogger logger,
                                                                PackageVersionSearchOptions searchOptions,
                                                                CancellationToken cancellationToken,
                                                                int skip = 0,
                                                                int take = 30,
                                                                bool includeReleaseNotes = false)
        {
            // We use the V2 endpoint for Dockerhub, as it's more feature rich.
            // However, we also need to namespace non-namespaced images, as they're not in the root path for Dockerhub
            var namespacedPackageId = PrefixPackage(packageId);
            return await dockerHubV2Feed.ListVersions(namespacedPackageId, logger, searchOptions, cancellationToken, skip, take, includeReleaseNotes);
        }

        /// <summary>
        /// Passes the package ID to v1 unprefixed, unlike the v2 calls.
        /// </summary>
        public async Task<PackageNotes> GetNotes(string packageId,
                                                 IVersion version,
                                                 ILogger logger,
                                                 CancellationToken cancellationToken)
        {
            // Use the V1 endpoint to retrieve notes for DockerHub
            return await dockerHubV1Feed.GetNotes(packageId, version, logger, cancellationToken);
        }

        public IFeed GetConfiguration()
        {
            return feedDetails;
        }

        public string GetDescription()
        {
            return feedDetails.GetDescription();
        }

        /// <summary>
        /// Applies the same "library/" prefixing as ListVersions so both v2 paths resolve the same
        /// repository.
        /// </summary>
        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(
            string packageId,
            IEnumerable<PackageVersionSearchOptions> searchOptions,
            CancellationToken cancellationToken)
        {
            var namespacePackageId = PrefixPackage(packageId);
            // We use the V2 endpoint for Dockerhub, as it's more feature rich.
            // However, we also need to namespace non-namespaced images, as they're not in the root path for Dockerhub
            return await dockerHubV2Feed.GetLatestVersionPerVersionRule(namespacePackageId, searchOptions, cancellationToken);
        }

        public async Task<Dictionary<string, PropertyValue>> AdditionalVariables(string packageId,
                                                                                 IVersion version,
                                                                                 ITaskLog taskLog,
                                                                                 CancellationToken cancellationToken)
        {
            // Use the V1 endpoint to retrieve Additional Variables for DockerHub
            return await dockerHubV1Feed.AdditionalVariables(packageId, version, taskLog, cancellationToken);
        }

        /// <summary>
        /// Always throws; callers must not use this feed to probe endpoint version.
        /// </summary>
        public bool VerifyEndpointVersion()
        {
            // This composite image feed blends v1 and v2 feed functionality, so does not support a v1 endpoint specifically
            throw new DockerRegistryException("DockerHubRegistryImageFeed is a composite feed which blends both V1 and V2 endpoints, so does not support verifying a version.");
        }

        /// <summary>
        /// Any slash counts as namespaced, so "org/app" is left as is.
        /// </summary>
        private string PrefixPackage(string packageId) =>
            packageId.Contains('/')
                    ? packageId
                    : $"library/{packageId}";
    }
}
