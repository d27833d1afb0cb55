/*
 * Maps a stored OCI registry feed model to its resource, copying the URI, credentials, acquisition
 * options and last-modified metadata, then adds the feed's links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Mapping.Mappings;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping;

static class OciRegistryFeedExtensionMethods
{
    public static Resources.OciRegistryFeedResource ToOciRegistryFeedResource(this Model.Oci.OciRegistryFeed source)
    {
        var metadata = source.GetMetadata();
        // A null or empty FeedUri is sent as an empty string, and the password is converted with
        // ToSensitiveValue. No download retry settings are set on this resource.
        var resource = new Resources.OciRegistryFeedResource
        {
            Id = source.Id,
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
        // MapLinks adds the feed's links after the fields are filled.
        FeedLinksMapper.MapLinks(source, resource);
        return resource;
    }
}
