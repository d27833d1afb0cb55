/*
 * Turns domain events into API events by delegating to per-type producers, indexed by the domain
 * event type each one declares. Events are grouped by the producer matched for their runtime type.
 * Each group goes to its producer in one call, and the results are concatenated. Events that no
 * producer matches are dropped, and when nothing matches, MapToApiEventProducer.EmptyResult is
 * returned instead of a new list.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;

namespace Octopus.Core.Infrastructure.DomainEvents;

public class ApiEventsFromDomainEventsOfTypeProducer : IProduceApiEvents
{
    readonly FrozenDictionary<Type, IProduceApiEventsFromDomainEventsOfType> perTypeProducers;

    public ApiEventsFromDomainEventsOfTypeProducer(IProduceApiEventsFromDomainEventsOfType[] perTypeProducers)
    {
        // ToFrozenDictionary throws if two producers declare the same DomainEventType, so each
        // type can have only one producer.
        this.perTypeProducers = perTypeProducers.ToFrozenDictionary(x => x.DomainEventType, x => x);
    }

    public List<ApiEventAndDestination> ProduceApiEvents(IReadOnlyCollection<IDomainEvent> domainEvents)
    {
        List<ApiEventAndDestination>? returnValue = null;

        //A class can only be of one type, so a dictionary of type to instance is okay to use
        foreach (var group in domainEvents.GroupBy(d => ProducerForMostDerivedSupported(d.GetType())))
            if (group.Key is not null)
            {
                returnValue ??= [];
                returnValue.AddRange(group.Key.ProduceApiEventsFromDomainEventsOfType((ICollection<IDomainEvent>)group));
            }

        return returnValue ?? MapToApiEventProducer.EmptyResult;
    }

    IProduceApiEventsFromDomainEventsOfType? ProducerForMostDerivedSupported(Type domainEventType)
    {
        var currentDomainEventType = domainEventType;

        // Picks the nearest registered class up the base-type chain and ignores interfaces: for C
        // deriving from B deriving from A, with producers for A and B, B's producer wins. A
        // producer keyed on object never matches.
        while (currentDomainEventType is not null && currentDomainEventType != typeof(object))
        {
            if (perTypeProducers.TryGetValue(currentDomainEventType, out var producer))
                return producer;

            currentDomainEventType = currentDomainEventType.BaseType;
        }

        return null;
    }
}
