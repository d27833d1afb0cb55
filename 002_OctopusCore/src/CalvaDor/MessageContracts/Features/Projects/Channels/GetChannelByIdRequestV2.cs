/*
 * Defines the second version of the request for one channel by id, scoped by space and project. It
 * pairs with GetChannelByIdResponseV2, and the public constructor sets all three required ids
 * together.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Reads one channel of a project by its id.
/// </summary>
[MessageContract]
public class GetChannelByIdRequestV2 : IRequest<GetChannelByIdRequestV2, GetChannelByIdResponseV2>, ISpaceScoped
{
    protected GetChannelByIdRequestV2()
    {
    }

    public GetChannelByIdRequestV2(SpaceId spaceId, ProjectId projectId, ChannelId id)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public ChannelId Id { get; set; } = default!;
}
