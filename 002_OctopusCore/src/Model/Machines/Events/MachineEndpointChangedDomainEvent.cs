using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Machines.Events;
using Endpoint = CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint;

namespace Octopus.Core.Model.Machines.Events;

/// <summary>
/// Record equality compares the machine reference, so two events for the same instance are equal.
/// Endpoint is the machine's endpoint before the change (null when it had none).
/// </summary>
public record MachineEndpointChangedDomainEvent(Machine Machine, Endpoint? Endpoint = null) : IDomainEvent, IMapToApiEvent
{
    public IEvent ToApiEvent()
        => new MachineEndpointChangedEvent(Machine.Id.ToMachineId());

    /// <summary>
    /// This event is routed to NServiceBus rather than the default destination.
    /// </summary>
    public MessageDestination PublishTo()
        => MessageDestination.NServiceBus;
}
