using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Reads the projects with the given ids; ids with no project are dropped.
/// </summary>
[MessageContract]
public class GetProjectsRequest : IRequest<GetProjectsRequest, GetProjectsResponse>, ISpaceScoped
{
    protected GetProjectsRequest()
    {
    }

    public GetProjectsRequest(SpaceId spaceId, ProjectId[] ids)
    {
        SpaceId = spaceId;
        Ids = ids;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId[] Ids { get; set; } = [];
}
