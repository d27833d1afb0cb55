using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// Validates the deployment process of a project kept in the database. The body binder fills it from the
/// request body.
/// </summary>
[MessageContract]
public class ValidateDeploymentProcessInDatabaseCommand : ICommand<ValidateDeploymentProcessInDatabaseCommand, ValidateDeploymentProcessInDatabaseResponse>, ISpaceScoped
{
    protected ValidateDeploymentProcessInDatabaseCommand()
    {
    }

    public ValidateDeploymentProcessInDatabaseCommand(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;
}
