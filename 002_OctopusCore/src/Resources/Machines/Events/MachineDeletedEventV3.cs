/*
 * Current machine-deleted event, carrying only the machine id, a machine type string and whether
 * the machine used a tentacle endpoint.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
public class MachineDeletedEventV3 : IEvent
{
    protected MachineDeletedEventV3()
    {
    }

    public MachineDeletedEventV3(MachineId machineId, string machineType, bool isTentacle)
    {
        MachineId = machineId;
        // MachineDeletedDomainEvent passes either "Worker" or "DeploymentTarget" here.
        MachineType = machineType;
        IsTentacle = isTentacle;
    }

    [Required]
    public MachineId MachineId { get; }

    [Required]
    public string MachineType { get; }

    [Required]
    public bool IsTentacle { get; }
}
