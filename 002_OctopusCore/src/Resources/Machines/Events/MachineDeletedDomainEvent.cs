/*
 * Domain event raised with a deleted Machine. It turns itself into the public
 * MachineDeletedEventV3 and is published to both NServiceBus and the message bus.
 */
#nullable enable
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Machines.Events;

public class MachineDeletedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public MachineDeletedDomainEvent(Machine machine)
    {
        Machine = machine;
    }

    public Machine Machine { get; }

    public IEvent ToApiEvent()
    {
        // Worker is checked before DeploymentTarget, and any other Machine subtype throws
        // NotSupportedException, so only those two kinds can be mapped.
        var machineType = Machine is Worker
            ? "Worker"
            : Machine is DeploymentTarget
                ? "DeploymentTarget"
                : throw new NotSupportedException("Unknown machine type");

        // For example, a Worker whose endpoint implements ITentacleEndpoint maps to type "Worker"
        // with IsTentacle true.
        return new MachineDeletedEventV3(Machine.Id.ToMachineId(), machineType, Machine.Endpoint is ITentacleEndpoint);
    }

    public MessageDestination PublishTo()
    {
        return MessageDestination.NServiceBus | MessageDestination.MessageBus;
    }
}
