using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Lists a page of the releases of one channel, newest first, narrowed to versions that hold the given text; a page holds 30 unless asked otherwise.
/// </summary>
[MessageContract]
public class GetReleasesForChannelRequest : IRequest<GetReleasesForChannelRequest, GetReleasesForChannelResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetReleasesForChannelRequest()
    {
    }

    public GetReleasesForChannelRequest(SpaceId spaceId, ChannelId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ChannelId Id { get; set; } = default!;

    [Optional]
    public string? SearchByVersion { get; set; }

    [PaginationSkipDescription]
    [PaginationSkipValidator]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeDescription]
    [PaginationTakeValidator]
    [Optional]
    public int? Take { get; set; }
}
