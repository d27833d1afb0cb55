using System.ComponentModel.DataAnnotations;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// The page of the channel's releases, with the total and the links to the pages beside it.
/// </summary>
[MessageContract]
public class GetReleasesForChannelResponse
{
    protected GetReleasesForChannelResponse()
    {
    }

    public GetReleasesForChannelResponse(ResourceCollection<ReleaseResource> releases)
    {
        Releases = releases;
    }

    [Required]
    public ResourceCollection<ReleaseResource> Releases { get; set; } = default!;
}
