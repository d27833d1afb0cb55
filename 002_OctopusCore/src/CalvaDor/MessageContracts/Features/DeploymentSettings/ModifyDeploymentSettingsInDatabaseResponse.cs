/*
 * Reply message wrapping the DeploymentSettingsResource that results from the database modify
 * command; the protected constructor is for deserializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// The deployment settings as stored.
/// </summary>
[MessageContract]
public class ModifyDeploymentSettingsInDatabaseResponse
{
    protected ModifyDeploymentSettingsInDatabaseResponse()
    {
    }

    public ModifyDeploymentSettingsInDatabaseResponse(DeploymentSettingsResource resource)
    {
        Resource = resource;
    }

    [Required]
    public DeploymentSettingsResource Resource { get; set; } = default!;
}
