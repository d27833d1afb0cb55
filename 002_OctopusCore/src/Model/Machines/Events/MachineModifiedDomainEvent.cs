/*
 * Records that a machine changed and maps to the V2 API modified event, which carries only the
 * machine's space id and id.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Model.Machines.Events;

public class MachineModifiedDomainEvent(Machine machine) : IDomainEvent, IMapToApiEvent
{
    public Machine Machine { get; } = machine;

    public IEvent ToApiEvent()
        => new MachineModifiedEventV2(Machine.SpaceId, Machine.Id.ToMachineId());
}
