/*
 * Single dispatch point that turns any stored Feed into its API resource by choosing the
 * type-specific mapper from the feed's runtime type, and for Docker feeds also from its FeedType.
 */
using System;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.GcsStorage;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Helm;
using Octopus.Core.Model.Maven;
using Octopus.Core.Model.Npm;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Oci;
using Octopus.Core.Model.S3;
using FeedResource = CalvaDor.MessageContracts.Features.Feeds.FeedResource;
using FeedType = Octopus.Core.Packages.FeedType;

namespace Octopus.Core.Features.Feeds.Mapping
{
    internal static class FeedExtensionMethods
    {
        /// <summary>
        /// A null source matches none of the type patterns and falls to the discard arm, so it
        /// throws InvalidOperationException just like an unrecognised feed type.
        /// </summary>
        public static FeedResource ToFeedResource(this Feed source)
        {
            // Arms are tested top to bottom and the first matching type wins, so if one feed class
            // derives from another listed here, moving arms changes which mapper runs. For a
            // DockerFeed, FeedType AzureContainerRegistry selects the Azure mapper,
            // GoogleContainerRegistry the Google mapper, and any other value the plain Docker
            // mapper. A new feed class needs its own arm here, otherwise mapping it throws.
            return source switch
            {
                DockerFeed dockerFeed => dockerFeed.FeedType switch
                {
                    FeedType.AzureContainerRegistry => DockerFeedExtensionMethods.ToAzureContainerRegistryFeedResource(dockerFeed),
                    FeedType.GoogleContainerRegistry => DockerFeedExtensionMethods.ToGoogleContainerRegistryFeedResource(dockerFeed),
                    _ => DockerFeedExtensionMethods.ToDockerFeedResource(dockerFeed)
                },
                AwsElasticContainerRegistryFeed ecrFeed => AwsElasticContainerRegistryFeedExtensionMethods.ToAwsElasticContainerRegistryFeedResource(ecrFeed),
                GitHubFeed gitHubFeed => GitHubFeedExtensionMethods.ToGitHubFeedResource(gitHubFeed),
                HelmFeed helmFeed => HelmFeedExtensionMethods.ToHelmFeedResource(helmFeed),
                OciRegistryFeed ociRegistryFeed => OciRegistryFeedExtensionMethods.ToOciRegistryFeedResource(ociRegistryFeed),
                OctopusProjectFeed octopusProjectFeed => OctopusProjectFeedExtensionMethods.ToOctopusProjectFeedResource(octopusProjectFeed),
                Octopus.Core.Model.Feeds.BuiltInFeed builtInFeed => BuiltInFeedExtensionMethods.ToBuiltInFeedResource(builtInFeed),
                MavenFeed mavenFeed => MavenFeedExtensionMethods.ToMavenFeedResource(mavenFeed),
                NpmFeed npmFeed => NpmFeedExtensionMethods.ToNpmFeedResource(npmFeed),
                NuGetFeed nuGetFeed => NuGetFeedExtensionMethods.ToNuGetFeedResource(nuGetFeed),
                S3Feed s3Feed => S3FeedExtensionMethods.ToS3FeedResource(s3Feed),
                GcsStorageFeed gcsStorageFeed => GcsStorageFeedExtensionMethods.ToGcsStorageFeedResource(gcsStorageFeed),
                ArtifactoryGenericFeed artifactoryGenericFeed => ArtifactoryGenericFeedExtensionMethods.ToArtifactoryGenericFeedResource(artifactoryGenericFeed),
                _ => throw new InvalidOperationException("Cannot map Feed to unknown type")
            };
        }
    }
}
