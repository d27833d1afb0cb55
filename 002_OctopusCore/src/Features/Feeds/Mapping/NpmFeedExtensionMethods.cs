/*
 * Maps a stored npm feed model to the npm feed resource sent to clients. It copies the feed's
 * download settings, URI, credentials and last-modified metadata, then adds the feed's links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Mapping.Mappings;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping;

static class NpmFeedExtensionMethods
{
    public static Resources.NpmFeedResource ToNpmFeedResource(this Model.Npm.NpmFeed source)
    {
        var metadata = source.GetMetadata();
        // A null or empty FeedUri is sent as an empty string, and the password is converted with
        // ToSensitiveValue.
        var resource = new Resources.NpmFeedResource
        {
            Id = source.Id,
            DownloadAttempts = source.DownloadAttempts,
            DownloadRetryBackoffSeconds = source.DownloadRetryBackoffSeconds,
            FeedUri = !string.IsNullOrEmpty(source.FeedUri) ? source.FeedUri : string.Empty,
            Name = source.Name,
            PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
            Password = source.Password.ToSensitiveValue(),
            Slug = source.Slug,
            SpaceId = source.SpaceId,
            Username = source.Username,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn
        };
        // MapLinks fills in the resource's links from the source feed once the other fields are
        // set.
        FeedLinksMapper.MapLinks(source, resource);
        return resource;
    }
}
