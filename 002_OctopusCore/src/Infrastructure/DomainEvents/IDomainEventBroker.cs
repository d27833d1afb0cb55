/*
 * Publishes domain events asynchronously, either one strongly typed event or a read-only
 * collection of events in a single call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;

namespace Octopus.Core.Infrastructure.DomainEvents
{
    public interface IDomainEventBroker
    {
        Task Publish<TDomainEvent>(TDomainEvent domainEvent, CancellationToken cancellationToken) where TDomainEvent : IDomainEvent;

        Task Publish(IReadOnlyCollection<IDomainEvent> domainEvents, CancellationToken cancellationToken);
    }
}
