/*
 * Maps a Helm feed to its resource with its address, credentials and naming fields, then attaches
 * the standard feed links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.Helm;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping
{
    /// <summary>
    /// Provides extension methods to support the mapping of <see cref="HelmFeed"/>
    /// to and from the corresponding resource.
    /// </summary>
    /// <seealso cref="CalvaDor.MessageContracts.Features.Feeds.FeedResource"/>
    public static class HelmFeedExtensionMethods
    {
        public static HelmFeedResource ToHelmFeedResource(this HelmFeed source)
        {
            var metadata = source.GetMetadata();
            
            // Unlike the Maven, GitHub and Docker mappings, DownloadAttempts and
            // DownloadRetryBackoffSeconds are not copied, so those resource fields keep whatever
            // the resource class starts with. A null or empty FeedUri becomes an empty string.
            var target = new HelmFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource

                // HelmFeedResource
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

            // Replaces target.Links with the standard set built from the feed's Id and SpaceId.
            FeedLinksMapper.MapLinks(source, target);

            return target;
        }
    }
}
