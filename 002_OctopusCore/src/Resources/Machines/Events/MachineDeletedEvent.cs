/*
 * Retired event that carried a whole domain Machine; its Obsolete error flag blocks compiling any
 * reference and points to MachineDeletedEventV2.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
[Obsolete("Please use MachineDeletedEventV2 instead.", true)]
public class MachineDeletedEvent : IEvent
{
    public MachineDeletedEvent(Machine machine)
    {
        Machine = machine;
    }

    [Required] public Machine Machine { get; }
}
