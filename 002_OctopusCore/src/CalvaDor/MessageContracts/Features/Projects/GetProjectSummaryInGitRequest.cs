using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Asks whether a Git project has runbooks, a deployment process and a successful deployment, reading its process at GitRef.
/// </summary>
[MessageContract]
public class GetProjectSummaryInGitRequest : IRequest<GetProjectSummaryInGitRequest, GetProjectSummaryInGitResponse>, ISpaceScoped
{
    protected GetProjectSummaryInGitRequest()
    {
    }

    public GetProjectSummaryInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;
}
