using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.MessageContracts.Features.DeploymentTargets;

/// <summary>
/// The deployment targets that were listed, ordered by name; it may be empty.
/// </summary>
[MessageContract]
public class GetAllDeploymentTargetsResponse
{
    protected GetAllDeploymentTargetsResponse()
    {
    }

    public GetAllDeploymentTargetsResponse(MachineResource[] deploymentTargets)
    {
        DeploymentTargets = deploymentTargets;
    }

    [Required]
    public MachineResource[] DeploymentTargets { get; set; } = default!;
}
