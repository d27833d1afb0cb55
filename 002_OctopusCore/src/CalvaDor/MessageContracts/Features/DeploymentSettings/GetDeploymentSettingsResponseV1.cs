/*
 * Reply message wrapping one DeploymentSettingsResource, with the same shape as the database and
 * Git replies; the protected constructor is for deserializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// The deployment settings that were read.
/// </summary>
[MessageContract]
public class GetDeploymentSettingsResponseV1
{
    protected GetDeploymentSettingsResponseV1()
    {
    }

    public GetDeploymentSettingsResponseV1(DeploymentSettingsResource resource)
    {
        Resource = resource;
    }

    [Required]
    public DeploymentSettingsResource Resource { get; set; } = default!;
}
