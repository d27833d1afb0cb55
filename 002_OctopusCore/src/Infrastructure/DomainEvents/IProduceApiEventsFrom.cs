/*
 * Typed producer that exposes its event type and adapts an untyped collection by casting each
 * element to TDomainEvent.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;

namespace Octopus.Core.Infrastructure.DomainEvents;

public interface IProduceApiEventsFrom<in TDomainEvent> : IProduceApiEventsFromDomainEventsOfType where TDomainEvent : IDomainEvent
{
    ApiEventAndDestination[] ProduceApiEvents(IReadOnlyCollection<TDomainEvent> domainEvents);

    ApiEventAndDestination[] IProduceApiEventsFromDomainEventsOfType.ProduceApiEventsFromDomainEventsOfType(ICollection<IDomainEvent> domainEvents)
    {
        // Every element must be a TDomainEvent, otherwise Cast throws an InvalidCastException
        // during ToArray.
        return ProduceApiEvents(domainEvents.Cast<TDomainEvent>().ToArray());
    }
    
    System.Type IProduceApiEventsFromDomainEventsOfType.DomainEventType => typeof(TDomainEvent);
}
