using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Reads the release template of a project stored in the database: the packages and Git resources a new release needs and the next version.
/// </summary>
[MessageContract]
public class GetReleaseTemplateInDatabaseRequestV1 : IRequest<GetReleaseTemplateInDatabaseRequestV1, GetReleaseTemplateInDatabaseResponseV1>, IGetReleaseTemplateRequestV1, ISpaceScoped
{
    protected GetReleaseTemplateInDatabaseRequestV1()
    {
    }

    public GetReleaseTemplateInDatabaseRequestV1(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Optional]
    public ChannelId? Channel { get; set; }

    [Optional]
    public ReleaseId? ReleaseId { get; set; }
}
