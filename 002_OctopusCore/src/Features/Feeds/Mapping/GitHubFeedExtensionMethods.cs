/*
 * Maps a GitHub feed to its resource, copying download retry settings, the feed address,
 * credentials and naming fields, then adds the standard feed links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping
{
    internal static class GitHubFeedExtensionMethods
    {
        public static GitHubFeedResource ToGitHubFeedResource(this GitHubFeed source)
        {
            var metadata = source.GetMetadata();

            // A null or empty FeedUri is emitted as an empty string; Username is copied as is, and
            // the password is passed through ToSensitiveValue for the resource.
            var target = new GitHubFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource
                DownloadAttempts = source.DownloadAttempts,
                DownloadRetryBackoffSeconds = source.DownloadRetryBackoffSeconds,

                // GitHubFeedResource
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

            // Must follow construction since it assigns target.Links from the feed's Id and
            // SpaceId.
            FeedLinksMapper.MapLinks(source, target);

            return target;
        }
    }
}
