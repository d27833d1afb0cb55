/*
 * Converts one domain event into an asynchronous stream of service bus events.
 */
using System.Collections.Generic;
using System.Threading;
using NServiceBus;

namespace Octopus.Core.ExecutionsV2.Infrastructure;

public interface IMapToServiceBusEvents<TDomainEvent>
{
    IAsyncEnumerable<IEvent> Map(TDomainEvent domainEvent, CancellationToken cancellationToken);
}
