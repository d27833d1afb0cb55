/*
 * Wraps the single MachineBasedResource returned for a DiscoverDeploymentTargetRequest.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class DiscoverDeploymentTargetResponse
{
    /// <summary>
    /// The empty constructor leaves Resource null until its setter runs, despite the Required mark.
    /// </summary>
    protected DiscoverDeploymentTargetResponse()
    {
    }

    public DiscoverDeploymentTargetResponse(
        MachineBasedResource resource)
    {
        Resource = resource;
    }

    [Required]
    public MachineBasedResource Resource { get; set; } = null!;
}
