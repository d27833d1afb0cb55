using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using Octopus.Core.ExecutionsV2.Feeds;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Packages;
using Octopus.Core.Packages.AwsElasticContainerRegistry;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

/// <summary>
/// Translates a server feed into the feed shape the execution engine consumes; Docker feeds keep
/// their registry details, every other kind becomes a plain feed.
/// </summary>
public static class MapFromFeedToExecutionsFeed
{
    [ContractAnnotation("feed:null => null; feed:notnull => notnull ")]
    [return: NotNullIfNotNull(nameof(feed))]
    public static ExecutionsFeed? Map(IFeed? feed)
    {
        // A null feed maps to null, matching the nullability annotations above.
        if (feed == null)
            return null;

        // The Docker check must come before the generic fallback, otherwise registry path and feed
        // URI would be dropped.
        if (feed is DockerFeed dockerFeed)
            return new ExecutionsDockerFeed(
                FeedIdExtensionMethods.ToFeedId(dockerFeed.Id),
                dockerFeed.Name,
                dockerFeed.Username,
                dockerFeed.Password,
                dockerFeed.GetFeedUriForAcquisition(),
                dockerFeed.RegistryPath,
                dockerFeed.FeedUri);

        // Return new ExecutionsFeed for everything besides Docker feeds
        return new ExecutionsFeed(
            FeedIdExtensionMethods.ToFeedId(feed.Id),
            feed.Name,
            feed.Username,
            feed.Password,
            feed.GetFeedUriForAcquisition());
    }

    /// <summary>
    /// Maps an IFeed to an ExecutionsFeed, resolving AWS ECR credentials if provided.
    /// For AwsElasticContainerRegistryFeed, if ecrCredentials is provided, retrieves temporary Docker auth tokens.
    /// </summary>
    [ContractAnnotation("feed:null => null; feed:notnull => notnull ")]
    [return: NotNullIfNotNull(nameof(feed))]
    public static ExecutionsFeed? MapWithResolvedEcrCredentials(
        IFeed? feed,
        AwsElasticContainerRegistryCredentials? ecrCredentials)
    {
        // Null in gives null out, so callers can pass an optional feed without checking first.
        if (feed == null)
            return null;

        // For ECR feeds with credentials, retrieve temporary Docker auth
        if (feed is AwsElasticContainerRegistryFeed ecrFeed && ecrCredentials != null)
        {
            // Temporary credentials are fetched on every call, so each mapping of an ECR feed may
            // contact AWS and can fail if the credentials are rejected.
            var tempCreds = ecrCredentials.RetrieveTemporaryCredentials(ecrFeed);

            // Convert ECR registry URI (https://123456789.dkr.ecr.us-east-1.amazonaws.com) 
            // to registry path format (123456789.dkr.ecr.us-east-1.amazonaws.com)
            var registryUri = new Uri(tempCreds.RegistryUri);
            var registryPath = registryUri.Port == 443 || registryUri.Port == -1
                ? registryUri.Host
                : $"{registryUri.Host}:{registryUri.Port}";

            // Return ExecutionsDockerFeed with resolved temporary credentials
            return new ExecutionsDockerFeed(
                FeedIdExtensionMethods.ToFeedId(ecrFeed.Id),
                ecrFeed.Name,
                tempCreds.Username,
                tempCreds.Password,
                tempCreds.RegistryUri,
                registryPath,
                tempCreds.RegistryUri);
        }

        // Fall back to regular feed mapping for non-ECR feeds or ECR feeds without credentials
        return Map(feed);
    }
}
