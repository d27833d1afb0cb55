/*
 * Turns each domain event that implements IMapToApiEvent into an API event paired with its
 * destination, ignoring other events.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.DomainEvents;

public class MapToApiEventProducer : IProduceApiEvents
{
    /// <summary>
    /// Returned for batches with no mappable events, so no new list is allocated in that case.
    /// </summary>
    internal static readonly List<ApiEventAndDestination> EmptyResult = new(0);

    public List<ApiEventAndDestination> ProduceApiEvents(IReadOnlyCollection<IDomainEvent> domainEvents)
    {
        // Counting first lets a batch with no mappable events return early and sizes the list
        // exactly, for example 3 of 5 mappable events gives capacity 3.
        var mappingContracts = domainEvents.Count(d => d is IMapToApiEvent);

        if (mappingContracts == 0)
        {
            return EmptyResult;
        }

        var apiEventsAndDestinations = new List<ApiEventAndDestination>(mappingContracts);

        foreach (var eventMapper in domainEvents.OfType<IMapToApiEvent>())
        {
            // Order follows the input collection, and each event chooses its own destination
            // through PublishTo.
            apiEventsAndDestinations.Add(new ApiEventAndDestination(eventMapper.ToApiEvent(), eventMapper.PublishTo()));
        }

        return apiEventsAndDestinations;
    }
}
