using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Machines.Events;

/// <summary>
/// The endpoint of a machine was changed.
/// </summary>
[MessageContract]
public class MachineEndpointChangedEvent : IEvent
{
    public MachineEndpointChangedEvent(MachineId id)
    {
        Id = id;
    }

    [Required]
    public MachineId Id { get; }
}
