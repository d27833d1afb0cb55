/*
 * Signals that a machine changed. It carries only the space id and machine id, not the machine
 * itself, so consumers load any further details themselves.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
public class MachineModifiedEventV2 : IEvent
{
    public MachineModifiedEventV2(SpaceId spaceId, MachineId machineId)
    {
        SpaceId = spaceId;
        MachineId = machineId;
    }

    [Required]
    public SpaceId SpaceId { get; }
    [Required]
    public MachineId MachineId { get; }
}
