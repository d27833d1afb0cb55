/*
 * Link record tying a machine to a deployment target tag within a space, stored as an owned row of
 * that tag.
 */
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.DeploymentTargetTags;

public class DeploymentTargetTagMachine
{
    /// <summary>
    /// Arguments come in tag, machine, space order, which differs from the property order.
    /// </summary>
    public DeploymentTargetTagMachine(DeploymentTargetTagId targetTag, MachineId machineId, SpaceId spaceId)
    {
        TargetTag = targetTag;
        SpaceId = spaceId;
        MachineId = machineId;
    }

    public DeploymentTargetTagId TargetTag { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public MachineId MachineId { get; private set; }
}
