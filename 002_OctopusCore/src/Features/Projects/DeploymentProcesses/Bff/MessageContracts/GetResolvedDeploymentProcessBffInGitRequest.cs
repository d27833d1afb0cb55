/*
 * Git-route request for the expanded deployment process, carrying space and project plus an
 * unresolved Git ref, which the handler resolves against the project before loading the process.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.DeploymentProcesses.Bff.MessageContracts;

public class GetResolvedDeploymentProcessBffInGitRequest(
    SpaceId spaceId,
    ProjectId projectId,
    GitUnknownRef gitRef
) : IRequest<GetResolvedDeploymentProcessBffInGitRequest, GetResolvedDeploymentProcessBffInGitResponse>
{
    protected GetResolvedDeploymentProcessBffInGitRequest() : this(null!, null!, null!)
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = spaceId;

    [Required]
    public ProjectId ProjectId { get; set; } = projectId;

    [Required]
    public GitUnknownRef GitRef { get; set; } = gitRef;

}
