/*
 * Chooses which Docker registry feed implementation serves a stored Docker feed. Get sends Docker
 * Hub feeds to a composite feed when a feature flag stored in the database is on. It wraps GitHub
 * Container Registry feeds around a probed feed and sends every other feed through probing.
 * Probing uses, in order, an API version already saved on the feed, a version suffix in the URI, a
 * fixed v1 for Docker Hub's index host, and then live pings of v2 and v1. When a version is found
 * rather than given, it is written to both the passed-in feed and the database, so later calls
 * take the first branch.
 */
using System;
using Octopus.Core.Authentication;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Shared;
using Octopus.Shared.Links;
using Octopus.Core.Packages.Docker.AzureContainerRegistry;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Model.Features;
using Octopus.Core.Orca;
using Serilog;
using Octopus.Core.Model.Docker;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Packages.Docker
{
    public class DockerRegistryResolver : IDockerRegistryResolver
    {
        /// <summary>
        /// Shares its value with the v1 feed's path segment, so a persisted ApiVersion of v1
        /// matches the FeedByVersion switch case.
        /// </summary>
        private const string VersionOne = DockerRegistryV1ImageFeed.VersionPath;
        private const string VersionTwo = "v2";

        private readonly IDockerRegistryOAuthClient dockerClient;
        private readonly IQueryExecutorProvider queryExecutorProvider;
        /// <summary>
        /// Null when no Docker Hub specific client is registered, because the constructor parameter
        /// is optional. It is only used for the composite Docker Hub feed.
        /// </summary>
        private readonly IDockerRegistryOAuthClient dockerHubSpecificOAuthClient;
        private readonly ILogger logger;
        private readonly IOidcTokenGenerator oidcTokenGenerator;
        private readonly IFeedOidcContextProvider feedOidcContextProvider;
        private readonly IMemoryCache memoryCache;
        private readonly IOctopusProxyHttpClientFactory octopusHttpClientFactory;

        public DockerRegistryResolver(
            IDockerRegistryOAuthClient dockerClient,
            IQueryExecutorProvider queryExecutorProvider,
            ILogger logger,
            IOidcTokenGenerator oidcTokenGenerator,
            IFeedOidcContextProvider feedOidcContextProvider,
            IMemoryCache memoryCache,
            IOctopusProxyHttpClientFactory octopusHttpClientFactory,
            IDockerHubRegistryOAuthClient? dockerHubSpecificOAuthClient = null)
        {
            this.dockerClient = dockerClient;
            this.queryExecutorProvider = queryExecutorProvider;
            this.dockerHubSpecificOAuthClient = dockerHubSpecificOAuthClient;
            this.logger = logger;
            this.oidcTokenGenerator = oidcTokenGenerator;
            this.feedOidcContextProvider = feedOidcContextProvider;
            this.memoryCache = memoryCache;
            this.octopusHttpClientFactory = octopusHttpClientFactory;
        }

        /// <summary>
        /// Reads the features configuration singleton from the database on every call, so a change
        /// to the flag affects the next Get.
        /// </summary>
        bool IsCompositeDockerHubRegistryFeedEnabled()
        {
            var currentFeaturesConfiguration = queryExecutorProvider.Get().LoadRequired<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);
            return currentFeaturesConfiguration.IsCompositeDockerHubRegistryFeedEnabled;
        }

        public IDockerRegistryImageFeed Get(DockerFeed feed)
        {
            // Both conditions must hold. With the flag off, a Docker Hub feed falls through to
            // normal probing, where the index host is pinned to v1 unless a version is already
            // saved. The casts require the injected clients to be the concrete OAuth client and
            // the Docker Hub v2 client.
            if (IsCompositeDockerHubRegistryFeedEnabled() && new Uri(feed.FeedUri).Host.Equals(DockerRegistryV1ImageFeed.DockerHubV1Registry))
            {
                return new DockerHubRegistryImageFeed(feed, (DockerRegistryOAuthClient) dockerClient, (DockerHubRegistryV2ApiClient) dockerHubSpecificOAuthClient);
            }

            // GitHub Container Registry feeds still go through the same version probing. Any
            // probing error surfaces before the result is wrapped.
            if (new Uri(feed.FeedUri).Host.Equals("ghcr.io"))
                return new GitHubContainerRegistryImageFeed(ProbeFeedAddressForBestCompatibleEndpoint(feed));

            return ProbeFeedAddressForBestCompatibleEndpoint(feed);
        }

        /// <summary>
        /// Cheap checks come first and network pings last. v2 is pinged before v1, so a registry
        /// that answers both is treated as v2. A saved ApiVersion bypasses all detection, even if
        /// it no longer matches the URI.
        /// </summary>
        IDockerRegistryImageFeed ProbeFeedAddressForBestCompatibleEndpoint(DockerFeed feed)
        {
            if (!string.IsNullOrEmpty(feed.ApiVersion))
            {
                return FeedByVersion(feed, feed.ApiVersion);
            }

            // TryDetectFromUri has three outcomes. It returns a verified feed, returns false when
            // the URI has no version suffix, or throws when the suffix's version fails its ping.
            // It never falls back to the other version.
            if (TryDetectFromUri(feed, out var imageFeed))
            {
                return imageFeed;
            }

            // Docker Hub's index host is set to v1 without a ping, and that choice is persisted.
            if (new Uri(feed.FeedUri).Host.Equals(DockerRegistryV1ImageFeed.DockerHubV1Registry))
            {
                UpdateApiVersion(feed, VersionOne);
                return FeedByVersion(feed, VersionOne);
            }

            if (TryPingEndpoint(feed, VersionTwo, out imageFeed))
            {
                return imageFeed;
            }

            if (TryPingEndpoint(feed, VersionOne, out imageFeed))
            {
                return imageFeed;
            }

            // These feeds are built only to show both candidate URLs in the error message.
            var v1Url = FeedByVersion(feed, VersionOne).FeedUri;
            var v2Url = FeedByVersion(feed, VersionTwo).FeedUri;
            throw new DockerRegistryException(
                $"Feed endpoint `{feed.FeedUri}` does not appear to expose a valid " +
                $"Docker API. The URL was tested against the v1 ({v1Url}) and v2 ({v2Url}) endpoints and both " +
                "failed. Please check the URI and the feed provider, and try again. Read " +
                OctoLink.Create("DockerRegistries") + " for more details.");
        }

        /// <summary>
        /// On success the version is persisted before returning. On failure the out value is reset
        /// to null to keep the NotNullWhen contract, and nothing is saved.
        /// </summary>
        bool TryPingEndpoint(DockerFeed feed, string endpointVersion, [NotNullWhen(true)] out IDockerRegistryImageFeed? imageFeed)
        {
            imageFeed = FeedByVersion(feed, endpointVersion);
            if (imageFeed.VerifyEndpointVersion())
            {
                UpdateApiVersion(feed, endpointVersion);
                return true;
            }

            imageFeed = null;
            return false;
        }

        void UpdateApiVersion(DockerFeed feed, string endpointVersion)
        {
            // Updating the caller's instance as well gives the in-memory feed its ApiVersion. A
            // later probe on this object then takes the first branch, and the log line below
            // reports the new value.
            feed.ChangeApiVersion(endpointVersion);

            // This method can be called with a stale feed from a prior request, so we
            // load an up-to-date Docker feed from the database to avoid a conflict.
            var queryExecutor = queryExecutorProvider.Get();
            var feedForUpdatingVariables = queryExecutor.LoadRequired<DockerFeed>(feed.Id);
            feedForUpdatingVariables.ChangeApiVersion(endpointVersion);
            // LoadRequired is used, so the feed must already exist in the database under feed.Id.
            queryExecutor.Update(feedForUpdatingVariables);

            logger.Verbose("Verified feed `{FeedUri}` as feed version {ApiVersion}.", feed.FeedUri, feed.ApiVersion);
        }

        bool TryDetectFromUri(DockerFeed feed, [NotNullWhen(true)] out IDockerRegistryImageFeed? imageFeed)
        {
            imageFeed = null;

            // Matches a single-digit version as the final path segment, with or without a trailing
            // slash. A URI ending in /v2/ yields "2", while one ending in /v10 or /v2/foo does not
            // match, so the method returns false.
            var versionRegex = new Regex(@"\/v(?<version>\d)\/?$", RegexOptions.IgnoreCase);
            var versionMatch = versionRegex.Match(feed.FeedUri);

            if (!versionMatch.Success)
            {
                return false;
            }

            var versionElement = versionMatch.Groups["version"];
            // Only 1 and 2 are handled. A matched digit such as 3, or a failed ping for 1 or 2,
            // breaks out to the exception below.
            switch (versionElement.Value)
            {
                case "1":
                    if (TryPingEndpoint(feed, VersionOne, out imageFeed))
                    {
                        return true;
                    }

                    break;

                case "2":
                    if (TryPingEndpoint(feed, VersionTwo, out imageFeed))
                    {
                        return true;
                    }

                    break;
            }

            throw new DockerRegistryException(
                $"Unable to verify Docker Registry endpoint `{feed.FeedUri}` against the v{versionElement.Value} version of the API. " +
                $"Please verify the feed uri or check that your registry exposes a valid v{versionElement.Value} Docker Registry API");
        }

        /// <summary>
        /// The Azure OIDC branch retrieves temporary credentials each time it runs. Any version
        /// string other than v1 or v2, such as a saved v3, throws.
        /// </summary>
        IDockerRegistryImageFeed FeedByVersion(DockerFeed feed, string endpointVersion)
        {
            switch (endpointVersion)
            {
                case VersionOne:
                    // v1 feeds built here always have fully qualified image search disabled, so a
                    // two-segment search term goes to the repository tag lookup.
                    return new DockerRegistryV1ImageFeed(dockerClient, feed, false);
                case VersionTwo:
                    if (feed is AzureContainerRegistryFeed { OidcDetails: not null } azureContainerRegistryFeed)
                    {
                        // This code would normally live in AzureContainerRegistryFeedTypeManager but the docker view of a feed is created before the UpdateFeedVariablesAction is run.
                        // This means that the access token generated used to auth against the Azure registry does not have the same features as the token generated in the action
                        var azureRegistryCredentials = new AzureContainerRegistryCredentials(memoryCache, octopusHttpClientFactory.CreateClient(), oidcTokenGenerator, feedOidcContextProvider);
                        var temporaryCredentials = azureRegistryCredentials.RetrieveTemporaryCredentials(azureContainerRegistryFeed, false);

                        // A fresh feed copy receives the temporary username, password and registry
                        // URI, leaving the caller's feed with its stored settings. Only the copy
                        // is handed to the v2 feed.
                        var feedForV2 = new AzureContainerRegistryFeed(feed.SpaceId, feed.Id.ToFeedId(), feed.Name, feed.Slug);
                        feedForV2.ChangeUsername(temporaryCredentials.Username);
                        feedForV2.ChangePassword(temporaryCredentials.Password);
                        feedForV2.ChangeOidcDetails(azureContainerRegistryFeed.OidcDetails);
                        feedForV2.ChangeApiVersion(VersionTwo);
                        feedForV2.ChangeRegistryPath(azureContainerRegistryFeed.RegistryPath);
                        feedForV2.ChangeFeedUri(temporaryCredentials.RegistryUri);
                        return new DockerRegistryV2ImageFeed(dockerClient, feedForV2);
                    }
                    return new DockerRegistryV2ImageFeed(dockerClient, feed);
                default:
                    throw new DockerRegistryException("Unrecognised Docker API Version `" + endpointVersion + "`");
            }
        }
    }
}
