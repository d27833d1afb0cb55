/*
 * Reply message wrapping the DeploymentSettingsResource read at the requested Git reference; the
 * protected constructor is for deserializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// The deployment settings that were read.
/// </summary>
[MessageContract]
public class GetDeploymentSettingsInGitResponse
{
    protected GetDeploymentSettingsInGitResponse()
    {
    }

    public GetDeploymentSettingsInGitResponse(DeploymentSettingsResource resource)
    {
        Resource = resource;
    }

    [Required]
    public DeploymentSettingsResource Resource { get; set; } = default!;
}
