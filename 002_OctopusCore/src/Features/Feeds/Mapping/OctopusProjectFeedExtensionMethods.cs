/*
 * Maps an Octopus project feed model to its resource. It carries only identity, name, slug, space,
 * acquisition options and last-modified metadata, with no URI or credentials, and then adds the
 * feed's links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;

namespace Octopus.Core.Features.Feeds.Mapping;

static class OctopusProjectFeedExtensionMethods
{
    public static Resources.OctopusProjectFeedResource ToOctopusProjectFeedResource(this Model.Feeds.OctopusProjectFeed source)
    {
        // GetMetadata supplies the last-modified user and time.
        var metadata = source.GetMetadata();
        var resource = new Resources.OctopusProjectFeedResource
        {
            Id = source.Id,
            Name = source.Name,
            Slug = source.Slug,
            SpaceId = source.SpaceId,
            PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn
        };
        FeedLinksMapper.MapLinks(source, resource);
        return resource;
    }
}
