/*
 * Retired event that embedded a domain Machine. The Obsolete error flag blocks compiling any
 * reference; MachineModifiedEventV2 carries only ids.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
[Obsolete("This event contains a domain entity and should not be used. Use MachineModifiedEventV2 instead.", error: true)]
public class MachineModifiedEvent : IEvent
{
    public MachineModifiedEvent(Machine machine)
    {
        Machine = machine;
    }

    [Required] public Machine Machine { get; }
}
