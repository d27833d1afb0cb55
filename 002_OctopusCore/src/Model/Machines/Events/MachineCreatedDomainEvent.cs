/*
 * Raised when a machine is created, it keeps the machine and whether its first health check should
 * be skipped, and converts to the V2 API created event using the machine's space id and id.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Model.Machines.Events;

public class MachineCreatedDomainEvent(Machine machine, bool skipInitialHealthCheck = false) : IDomainEvent, IMapToApiEvent
{
    public Machine Machine { get; } = machine;
    public bool SkipInitialHealthCheck { get; } = skipInitialHealthCheck;
    public IEvent ToApiEvent()
        => new MachineCreatedEventV2(Machine.SpaceId, Machine.Id.ToMachineId(), SkipInitialHealthCheck);
}
