/*
 * Reply message wrapping the DeploymentSettingsResource that results from the Git modify command;
 * the protected constructor is for deserializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// The deployment settings as committed.
/// </summary>
[MessageContract]
public class ModifyDeploymentSettingsInGitResponse
{
    protected ModifyDeploymentSettingsInGitResponse()
    {
    }

    public ModifyDeploymentSettingsInGitResponse(DeploymentSettingsResource resource)
    {
        Resource = resource;
    }

    [Required]
    public DeploymentSettingsResource Resource { get; set; } = default!;
}
