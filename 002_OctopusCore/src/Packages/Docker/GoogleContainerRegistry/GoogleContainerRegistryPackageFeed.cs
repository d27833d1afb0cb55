/*
 * Exposes a Google container registry feed through the generic package-feed interfaces by
 * delegating each query to a Docker registry v2 feed. Each operation first asks
 * GoogleContainerRegistryCredentials for credentials. It builds a fresh DockerFeed with those
 * credentials and API version v2, wraps it in a DockerRegistryV2ImageFeed with the shared OAuth
 * client, and forwards the call unchanged. Because it implements IContainerRegistryPackageFeed,
 * DownloadNowPackageDownloader sends its downloads to the built-in worker downloader.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Docker;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Versioning;
using Serilog;
using PropertyValue = Octopus.Variables.PropertyValue;

namespace Octopus.Core.Packages.Docker.GoogleContainerRegistry
{
    public class GoogleContainerRegistryPackageFeed : IPackageFeedWithContributedVariables, IPackageFeed, IContainerRegistryPackageFeed, IPackageFeedWithBatchedOperations
    {
        private readonly GoogleContainerRegistryFeed feed;
        private readonly GoogleContainerRegistryCredentials credentials;
        private readonly IDockerRegistryOAuthClient dockerClient;

        public bool SupportsDownloadOnAgent { get; } = true;

        public GoogleContainerRegistryPackageFeed(GoogleContainerRegistryFeed feed, GoogleContainerRegistryCredentials credentials, IDockerRegistryOAuthClient dockerClient)
        {
            this.feed = feed;
            this.credentials = credentials;
            this.dockerClient = dockerClient;
        }
        
        public async Task<(PackageDescription[], int)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            return await GetDockerFeedWithCredentials()
                .SearchPackages(term, logger, cancellationToken, skip, take);
        }

        /// <summary>
        /// Runs on every call, so each search or listing reads credentials again. Within five
        /// minutes of a fetch, GoogleContainerRegistryCredentials returns its cached entry instead
        /// of exchanging a new token, and no cache bypass is ever requested here. The feed URI
        /// comes from the credentials, which copy it from the feed.
        /// </summary>
        private DockerRegistryV2ImageFeed GetDockerFeedWithCredentials()
        {
            var temporaryCredentials = credentials.RetrieveTemporaryCredentials(feed);
            // Space, id (via ToFeedId), name and slug are taken from the Google feed, so the
            // temporary DockerFeed carries the same identity.
            var dockerFeed = new DockerFeed(feed.SpaceId, feed.Id.ToFeedId(), feed.Name, feed.Slug);
            dockerFeed.ChangeUsername(temporaryCredentials.Username);
            dockerFeed.ChangePassword(temporaryCredentials.Password);
            dockerFeed.ChangeApiVersion("v2");
            dockerFeed.ChangeFeedUri(temporaryCredentials.RegistryUri);
            
            return new DockerRegistryV2ImageFeed(dockerClient, dockerFeed);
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
            return await GetDockerFeedWithCredentials()
                .ListVersions(packageId, logger, searchOptions, cancellationToken, skip, take, includeReleaseNotes);
        }

        public async Task<PackageNotes> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
        {
            return await GetDockerFeedWithCredentials().GetNotes(packageId, version, logger, cancellationToken);
        }

        /// <summary>
        /// Returns the Google feed itself, not the temporary DockerFeed built for each query.
        /// </summary>
        public IFeed GetConfiguration()
        {
            return feed;
        }

        public string GetDescription()
        {
            return feed.GetDescription();
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            return await GetDockerFeedWithCredentials().GetLatestVersionPerVersionRule(packageId, searchOptions, cancellationToken);
        }

        public async Task<Dictionary<string, PropertyValue>> AdditionalVariables(
            string packageId,
            IVersion version,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            return await GetDockerFeedWithCredentials().AdditionalVariables(packageId, version, taskLog, cancellationToken);
        }
    }
}
