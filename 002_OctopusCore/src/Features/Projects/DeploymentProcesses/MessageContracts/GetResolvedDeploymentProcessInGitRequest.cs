using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.DeploymentProcesses.MessageContracts;

/// <summary>
/// Reads the deployment process of a project kept in Git, at the given reference, with project
/// template and process template steps expanded.
/// </summary>
[MessageContract]
public class GetResolvedDeploymentProcessInGitRequest : IRequest<GetResolvedDeploymentProcessInGitRequest, DeploymentProcessResource>, ISpaceScoped
{
    protected GetResolvedDeploymentProcessInGitRequest()
    {
    }

    public GetResolvedDeploymentProcessInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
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
