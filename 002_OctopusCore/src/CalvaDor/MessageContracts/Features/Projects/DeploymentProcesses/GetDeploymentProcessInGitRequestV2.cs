using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// Reads the deployment process of a project kept in Git at the given reference, with its process elements.
/// </summary>
[MessageContract]
public class GetDeploymentProcessInGitRequestV2 : IRequest<GetDeploymentProcessInGitRequestV2, GetDeploymentProcessInGitResponseV2>, ISpaceScoped
{
    protected GetDeploymentProcessInGitRequestV2()
    {
    }

    public GetDeploymentProcessInGitRequestV2(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = default!;
}
