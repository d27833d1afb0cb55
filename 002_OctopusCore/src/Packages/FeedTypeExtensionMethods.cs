/*
 * Maps each feed type to a version format. Maven maps to Maven; the Docker type and three
 * container-registry types map to Docker; two other types map to General.
 */
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public static class FeedTypeExtensionMethods
    {
        /// <summary>
        /// Maps a feed type to the default matching version format.
        /// </summary>
        public static VersionFormat DefaultVersionFormat(this FeedType feedType)
        {
            switch (feedType)
            {
                case FeedType.Maven:
                    return VersionFormat.Maven;
                case FeedType.Docker:
                    return VersionFormat.Docker;
                // The registry feed types share the Docker format with plain Docker feeds.
                case FeedType.AwsElasticContainerRegistry:
                    return VersionFormat.Docker;
                case FeedType.AzureContainerRegistry:
                    return VersionFormat.Docker;
                case FeedType.GoogleContainerRegistry:
                    return VersionFormat.Docker;
                case FeedType.OctopusProject:
                    return VersionFormat.General;
                case FeedType.ArtifactoryGeneric:
                    return VersionFormat.General;
                // Every unlisted type, including any added to FeedType later, falls back to Semver
                // rather than failing.
                default:
                    return VersionFormat.Semver;
            }
        }
    }
}
