/*
 * Adapts an ECR feed to the generic package feed interfaces by delegating each registry operation
 * to a Docker Registry V2 feed built with temporary ECR credentials. Each operation first calls
 * TryGetDockerFeedWithCredentials for a freshly built Docker feed. That feed's username, password
 * and registry URI come from the credentials service, either from its cache or from a new ECR
 * token. When the feed uses machine credentials, a failure to obtain credentials is swallowed and
 * the operation returns an empty result; otherwise the failure reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Serilog;
using Octopus.Core.Model.Docker;
using Octopus.Core.Packages.Docker;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables;
using Octopus.Versioning;

namespace Octopus.Core.Packages.AwsElasticContainerRegistry
{
    public class AwsElasticContainerRegistryPackageFeed : IPackageFeedWithContributedVariables, IPackageFeed, IContainerRegistryPackageFeed, IPackageFeedWithBatchedOperations
    {
        private readonly AwsElasticContainerRegistryFeed feed;
        private readonly AwsElasticContainerRegistryCredentials credentials;
        private readonly IDockerRegistryOAuthClient dockerClient;
        /// <summary>
        /// Fixed at true for every instance.
        /// </summary>
        public bool SupportsDownloadOnAgent { get; } = true;

        public AwsElasticContainerRegistryPackageFeed(AwsElasticContainerRegistryFeed feed, AwsElasticContainerRegistryCredentials credentials, IDockerRegistryOAuthClient dockerClient)
        {
            this.feed = feed;
            this.credentials = credentials;
            this.dockerClient = dockerClient;
        }

        /// <summary>
        /// skip and take pass straight through to the Docker feed; the default page size is 30.
        /// </summary>
        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            var dockerFeedWithCredentials = TryGetDockerFeedWithCredentials(feed.UseMachineCredentials);

            if (dockerFeedWithCredentials == null)
            {
                // Reached only for machine-credential feeds whose credentials could not be
                // obtained.
                return (Array.Empty<PackageDescription>(), 0);
            }

            return await dockerFeedWithCredentials.SearchPackages(term, logger, cancellationToken, skip, take);
        }

        /// <summary>
        /// Builds a new Docker feed on every call; credentials come from
        /// RetrieveTemporaryCredentials without bypassing the cache, so repeated calls usually
        /// reuse the cached token.
        /// </summary>
        private DockerRegistryV2ImageFeed GetDockerFeedWithCredentials()
        {
            var credentials = this.credentials.RetrieveTemporaryCredentials(feed);

            // The Docker feed keeps the ECR feed's space, id, name and slug, so its results are
            // attributed to the same feed.
            var dockerFeed = new DockerFeed(feed.SpaceId, feed.Id.ToFeedId(), feed.Name, feed.Slug);
            dockerFeed.ChangeUsername(credentials.Username);
            dockerFeed.ChangePassword(credentials.Password);
            // ECR is reached through the Docker Registry V2 API at the proxy endpoint returned
            // with the authorization token.
            dockerFeed.ChangeApiVersion("v2");
            dockerFeed.ChangeFeedUri(credentials.RegistryUri);
            return new DockerRegistryV2ImageFeed(dockerClient, dockerFeed);
        }

        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId, ILogger logger, PackageVersionSearchOptions searchOptions, CancellationToken cancellationToken, int skip = 0, int take = 30, bool includeReleaseNotes = false)
        {
            var dockerFeedWithCredentials = TryGetDockerFeedWithCredentials(feed.UseMachineCredentials);

            if (dockerFeedWithCredentials == null)
            {
                // Same empty-result fallback as SearchPackages, with a total of zero.
                return (Enumerable.Empty<PackageVersion>().ToArray(), 0);
            }

            return await dockerFeedWithCredentials.ListVersions(packageId, logger, searchOptions, cancellationToken, skip, take, includeReleaseNotes);
        }

        public async Task<PackageNotes?> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
        {
            var dockerFeedWithCredentials = TryGetDockerFeedWithCredentials(feed.UseMachineCredentials);

            if (dockerFeedWithCredentials == null)
            {
                // Null here means credentials were unavailable, not that the package has no notes.
                return null;
            }

            return await dockerFeedWithCredentials.GetNotes(packageId, version, logger, cancellationToken);
        }

        public IFeed GetConfiguration()
        {
            return feed;
        }

        public string GetDescription()
        {
            return feed.GetDescription();
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>> GetLatestVersionPerVersionRule(string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            var dockerFeedWithCredentials = TryGetDockerFeedWithCredentials(feed.UseMachineCredentials);

            if (dockerFeedWithCredentials == null)
            {
                // An empty dictionary means no version rule got an entry at all, rather than each
                // rule mapping to null.
                return new Dictionary<PackageVersionSearchOptions, PackageVersion?>();
            }

            return await dockerFeedWithCredentials.GetLatestVersionPerVersionRule(packageId, searchOptions, cancellationToken);
        }

        public async Task<Dictionary<string, PropertyValue>> AdditionalVariables(string packageId, IVersion version, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Contributed variables come entirely from the Docker V2 feed; nothing ECR-specific is
            // added here.
            var dockerFeedWithCredentials = TryGetDockerFeedWithCredentials(feed.UseMachineCredentials);

            if (dockerFeedWithCredentials == null)
            {
                return new Dictionary<string, PropertyValue>();
            }

            return await dockerFeedWithCredentials.AdditionalVariables(packageId, version, taskLog, cancellationToken);
        }

        /// <summary>
        /// The parameter, not the feed field, selects the behavior; every caller in this class
        /// passes feed.UseMachineCredentials.
        /// </summary>
        private DockerRegistryV2ImageFeed? TryGetDockerFeedWithCredentials(bool useMachineCredentials)
        {
            if (!useMachineCredentials)
            {
                // Without machine credentials, exceptions from credential retrieval reach the
                // caller, such as AuthenticationException from a rejected key.
                return GetDockerFeedWithCredentials();
            }

            try
            {
                return GetDockerFeedWithCredentials();
            }
            catch (Exception)
            {
                // Any exception becomes null, so every public operation returns its empty result
                // instead of failing.
                return null;
            }
        }
    }
}
