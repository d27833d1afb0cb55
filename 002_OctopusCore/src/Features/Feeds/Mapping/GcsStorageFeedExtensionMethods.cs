/*
 * Maps a Google Cloud Storage feed to its resource, carrying the project, service-account key
 * choice and OIDC details along with download and naming settings, then adds the standard feed
 * links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.GcsStorage;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping
{
    internal static class GcsStorageFeedExtensionMethods
    {
        public static GcsStorageFeedResource ToGcsStorageFeedResource(this GcsStorageFeed source)
        {
            var metadata = source.GetMetadata();

            // ServiceAccountJsonKey stays null when absent because of the null-conditional call;
            // OidcDetails is assigned directly to OidcAuthentication rather than rebuilt as a
            // message-contract type, as the Docker and ECR mappers do.
            var target = new GcsStorageFeedResource
            {
                // Resource
                Id = source.Id,

                // GcsStorageFeedResource
                UseServiceAccountKey = source.UseServiceAccountKey,
                ServiceAccountJsonKey = source.ServiceAccountJsonKey?.ToSensitiveValue(),
                Project = source.Project,
                OidcAuthentication = source.OidcDetails,

                // FeedResource
                DownloadAttempts = source.DownloadAttempts,
                DownloadRetryBackoffSeconds = source.DownloadRetryBackoffSeconds,

                // BuiltInFeedResource
                Name = source.Name,
                PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
                Slug = source.Slug,
                SpaceId = source.SpaceId,

                // Document Metadata
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            // Replaces target.Links with links built from the feed's Id and SpaceId.
            FeedLinksMapper.MapLinks(source, target);

            return target;
        }
    }
}
