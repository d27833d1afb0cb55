using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// Validates the deployment process of a project kept in Git, at the given reference. The body binder fills it from the
/// request body.
/// </summary>
[MessageContract]
public class ValidateDeploymentProcessInGitCommand : ICommand<ValidateDeploymentProcessInGitCommand, ValidateDeploymentProcessInGitResponse>, ISpaceScoped
{
    protected ValidateDeploymentProcessInGitCommand()
    {
    }

    public ValidateDeploymentProcessInGitCommand(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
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
