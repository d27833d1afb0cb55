using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Checks whether a project kept in the database can be converted to version control.
/// </summary>
[MessageContract]
public class GetProjectGitCompatibilityRequest : IRequest<GetProjectGitCompatibilityRequest, GetProjectGitCompatibilityResponse>, ISpaceScoped
{
    protected GetProjectGitCompatibilityRequest()
    {
    }

    public GetProjectGitCompatibilityRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;
}
