/*
 * Converts a stored Artifactory generic feed into its API resource, copying identity, connection
 * settings, credentials and last-modified metadata, then attaching the common feed links through
 * FeedLinksMapper.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping
{
    /// <summary>
    /// Provides extension methods to support the mapping of <see cref="ArtifactoryGenericFeed"/>
    /// to and from the corresponding resource.
    /// </summary>
    /// <seealso cref="FeedResource"/>
    public static class ArtifactoryGenericFeedExtensionMethods
    {
        /// <summary>
        /// FeedExtensionMethods.ToFeedResource calls this when the feed is an
        /// ArtifactoryGenericFeed.
        /// </summary>
        public static ArtifactoryGenericFeedResource ToArtifactoryGenericFeedResource(this ArtifactoryGenericFeed source)
        {
            var metadata = source.GetMetadata();

            // A null or empty FeedUri and a null Repository both come out as an empty string, so
            // the resource never carries null for those two fields; Name, Username, Slug and
            // LayoutRegex pass through unchanged, null included.
            var target = new ArtifactoryGenericFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource

                // ArtifcatoryFeedResource
                FeedUri = string.IsNullOrEmpty(source.FeedUri) ? string.Empty : source.FeedUri,
                Repository = source.Repository ?? string.Empty,

                // BuiltInFeedResource
                Name = source.Name,
                PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
                Password = source.Password.ToSensitiveValue(),
                Username = source.Username,
                Slug = source.Slug,
                SpaceId = source.SpaceId,
                LayoutRegex = source.LayoutRegex,

                // Document Metadata
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            // MapLinks assigns a new link collection to target.Links from the feed's Id and
            // SpaceId, so it runs once the resource object exists.
            FeedLinksMapper.MapLinks(source, target);

            return target;
        }
    }
}
