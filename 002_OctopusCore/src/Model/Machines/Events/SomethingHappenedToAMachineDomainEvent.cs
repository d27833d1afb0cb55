/*
 * Carries a machine, the kind of thing that happened to it and optional details text;
 * WhenSomethingHappensToAMachine turns it into a stored event.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Machines.Events;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Machines.Events;

public class SomethingHappenedToAMachineDomainEvent : IDomainEvent
{
    public Machine Machine { get; }
    public MachineEventType MachineEventType { get; }
    public string? Details { get; }

    public SomethingHappenedToAMachineDomainEvent(Machine machine, MachineEventType machineEventType, string? details = null)
    {
        Machine = machine;
        MachineEventType = machineEventType;
        Details = details;
    }
}
