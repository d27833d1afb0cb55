/*
 * Maps a Maven repository feed to its resource, copying download retry settings, the feed address,
 * credentials and naming fields, and then attaching the standard feed links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.Maven;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping
{
    /// <summary>
    /// Provides extension methods to support the mapping of <see cref="MavenFeed"/>
    /// to and from the corresponding resource.
    /// </summary>
    /// <seealso cref="CalvaDor.MessageContracts.Features.Feeds.FeedResource"/>
    internal static class MavenFeedExtensionMethods
    {
        public static MavenFeedResource ToMavenFeedResource(this MavenFeed source)
        {
            var metadata = source.GetMetadata();
            
            // DownloadAttempts and DownloadRetryBackoffSeconds are copied unchanged with no range
            // checks here; a null or empty FeedUri becomes an empty string, while Username, Name
            // and Slug stay null if the feed holds null.
            var target = new MavenFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource
                DownloadAttempts = source.DownloadAttempts,
                DownloadRetryBackoffSeconds = source.DownloadRetryBackoffSeconds,

                // MavenFeedResource
                FeedUri = string.IsNullOrEmpty(source.FeedUri) ? string.Empty : source.FeedUri,

                // BuiltInFeedResource
                Name = source.Name,
                PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
                Password = source.Password.ToSensitiveValue(),
                Slug = source.Slug,
                SpaceId = source.SpaceId,
                Username = source.Username,

                // Document Metadata
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };
            
            // Runs last because it assigns a new link collection built from the feed's Id and
            // SpaceId.
            FeedLinksMapper.MapLinks(source, target);

            return target;
        }
    }
}
