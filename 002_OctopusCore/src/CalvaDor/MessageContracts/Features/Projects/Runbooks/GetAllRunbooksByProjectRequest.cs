using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Lists by name the runbooks of a project, and of any further projects given, narrowed to the given ids. The endpoint that serves it is retired.
/// </summary>
[MessageContract]
public class GetAllRunbooksByProjectRequest : IRequest<GetAllRunbooksByProjectRequest, GetAllRunbooksByProjectResponse>, ISpaceScoped
{
    protected GetAllRunbooksByProjectRequest()
    {
    }

    public GetAllRunbooksByProjectRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Optional]
    public RunbookId[] Ids { get; set; } = [];

    [Optional]
    public ProjectId[] ProjectIds { get; set; } = [];
}
