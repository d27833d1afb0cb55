using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Asks whether a project stored in the database has runbooks, a deployment process and a successful deployment.
/// </summary>
[MessageContract]
public class GetProjectSummaryInDatabaseRequest : IRequest<GetProjectSummaryInDatabaseRequest, GetProjectSummaryInDatabaseResponse>, ISpaceScoped
{
    protected GetProjectSummaryInDatabaseRequest()
    {
    }

    public GetProjectSummaryInDatabaseRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;
}
