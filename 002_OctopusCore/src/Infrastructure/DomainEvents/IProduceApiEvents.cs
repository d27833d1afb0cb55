using System;
using System.Collections.Generic;
using Octopus.Core.Model;

namespace Octopus.Core.Infrastructure.DomainEvents
{
    interface IProduceApiEvents
    {
        //The intention here is to allow the collection of subscribing clients to be reduced by the producers.
        //The manifest produced by IMessageBusManifestProvider is meant to be light weight, and is expected in the case of interest in an event to do work.
        //There's a couple of shortfalls in this implementation for now:
        //1. All producers are evaluated for all events of all types. This is a perf issue which can be improved.
        //2. IReadOnlyCollection<IDomainEvent> only allows all events of a given type to be consumed, rather than individual events.
        //   This means if any event in an event has a reason to be sent to a specific client, they'll all end up being sent to the same client.
        //The above issues are acceptable for now, because the only clients are for Octopus Sync, and OctopusSync only creates a small number of spaces
        //2. most events will not have a specific client.

        List<ApiEventAndDestination> ProduceApiEvents(IReadOnlyCollection<IDomainEvent> domainEvents);
    }

    /// <summary>
    /// Each producer deals with a single domain event type, given by DomainEventType.
    /// </summary>
    public interface IProduceApiEventsFromDomainEventsOfType
    {
        ApiEventAndDestination[] ProduceApiEventsFromDomainEventsOfType(ICollection<IDomainEvent> domainEvents);
        Type DomainEventType { get; }
    }

    /// <summary>
    /// This is a flags enum, so one event can be sent to both MessageBus and NServiceBus, which
    /// combine to 3.
    /// </summary>
    [Flags]
    public enum MessageDestination
    {
        None = 0,
        MessageBus = 1,
        NServiceBus = 2
    }
}
