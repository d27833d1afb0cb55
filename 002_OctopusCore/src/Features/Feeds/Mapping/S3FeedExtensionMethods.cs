/*
 * Maps a stored S3 feed model to its resource. It copies the region, access key,
 * machine-credentials flag and last-modified metadata, then adds the feed's links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Mapping.Mappings;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping;

static class S3FeedExtensionMethods
{
    public static Resources.S3FeedResource ToS3FeedResource(this Model.S3.S3Feed source)
    {
        var metadata = source.GetMetadata();
        // A null SecretKey stays null instead of being converted to a sensitive value, while the
        // access key is copied as stored.
        var resource = new Resources.S3FeedResource
        {
            Id = source.Id,
            UseMachineCredentials = source.UseMachineCredentials,
            AccessKey = source.AccessKey,
            Name = source.Name,
            PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
            Region = source.Region,
            SecretKey = source.SecretKey?.ToSensitiveValue(),
            Slug = source.Slug,
            SpaceId = source.SpaceId,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn
        };
        // MapLinks adds the feed's links to the finished resource.
        FeedLinksMapper.MapLinks(source, resource);
        return resource;
    }
}
