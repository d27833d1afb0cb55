/*
 * Handler for one domain event type; the in modifier lets a handler for a base event type stand in
 * for a handler of a derived type.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;

namespace Octopus.Core.Infrastructure.DomainEvents
{
    public interface IHandleDomainEvent<in TDomainEvent> where TDomainEvent : IDomainEvent
    {
        Task Handle(TDomainEvent domainEvent, CancellationToken cancellationToken);
    }
}
