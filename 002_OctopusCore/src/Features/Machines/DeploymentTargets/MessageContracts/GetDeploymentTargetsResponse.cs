/*
 * Wraps the ResourceCollection of MachineResource items answering GetDeploymentTargetsRequest.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetDeploymentTargetsResponse
{
    /// <summary>
    /// The empty constructor leaves DeploymentTargets null until it is set.
    /// </summary>
    protected GetDeploymentTargetsResponse()
    {
    }

    public GetDeploymentTargetsResponse(
        ResourceCollection<MachineResource> deploymentTargets)
    {
        DeploymentTargets = deploymentTargets;
    }

    [Required]
    public ResourceCollection<MachineResource> DeploymentTargets { get; set; } = null!;
}
