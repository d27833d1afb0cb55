/*
 * Space-scoped request naming a project whose deployment settings are stored in the database,
 * answered by GetDeploymentSettingsInDatabaseResponse; GetDeploymentSettingsInGitRequest is the
 * counterpart for version-controlled projects.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// Reads the deployment settings of a project kept in the database.
/// </summary>
[MessageContract]
public class GetDeploymentSettingsInDatabaseRequest : IRequest<GetDeploymentSettingsInDatabaseRequest, GetDeploymentSettingsInDatabaseResponse>, ISpaceScoped
{
    /// <summary>
    /// For deserializers; both required ids stay unset until filled.
    /// </summary>
    protected GetDeploymentSettingsInDatabaseRequest()
    {
    }

    public GetDeploymentSettingsInDatabaseRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;
}
