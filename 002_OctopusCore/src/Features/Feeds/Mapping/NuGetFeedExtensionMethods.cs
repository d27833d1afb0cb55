/*
 * Maps a stored NuGet feed model to its resource. It copies download retry settings, EnhancedMode,
 * the URI, credentials and last-modified metadata, then adds the feed's links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Mapping.Mappings;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping;

static class NuGetFeedExtensionMethods
{
    public static Resources.NuGetFeedResource ToNuGetFeedResource(this Model.NuGet.NuGetFeed source)
    {
        var metadata = source.GetMetadata();
        // A null or empty FeedUri is sent as an empty string. The password is converted with
        // ToSensitiveValue, and GetMetadata supplies the last-modified user and time.
        var resource = new Resources.NuGetFeedResource
        {
            Id = source.Id,
            DownloadAttempts = source.DownloadAttempts,
            DownloadRetryBackoffSeconds = source.DownloadRetryBackoffSeconds,
            EnhancedMode = source.EnhancedMode,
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
        // Links come from the source feed and are added to the already populated resource.
        FeedLinksMapper.MapLinks(source, resource);
        return resource;
    }
}
