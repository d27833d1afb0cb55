/*
 * Asks for the variables scoped to a single machine in a space, answered by a response wrapping
 * VariablesScopedToDocumentResource.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetVariablesScopedToSingleDeploymentTargetRequest : IRequest<GetVariablesScopedToSingleDeploymentTargetRequest, GetVariablesScopedToSingleDeploymentTargetResponse>, ISpaceScoped
{
    protected GetVariablesScopedToSingleDeploymentTargetRequest()
    {
    }

    /// <summary>
    /// Chains to the empty protected constructor, which does nothing, and then sets both required
    /// properties.
    /// </summary>
    public GetVariablesScopedToSingleDeploymentTargetRequest(SpaceId spaceId, MachineId machineId) : this()
    {
        SpaceId = spaceId;
        MachineId = machineId;
    }

    [Required] 
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public MachineId MachineId { get; set; } = null!; 
}
