/*
 * Clears the auth cache through the cache invalidator when a proxy is created, modified or
 * deleted. Each of the three handlers does the same thing, whatever the event carries.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Machines.Events;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges;

public class ForAProxyThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator) : IHandleDomainEvent<ProxyDeletedDomainEvent>,
    IHandleDomainEvent<ProxyCreatedDomainEvent>, IHandleDomainEvent<ProxyModifiedDomainEvent>
{
    /// <summary>
    /// The handler awaits the invalidation, so any failure or cancellation surfaces to whoever
    /// dispatches the domain event.
    /// </summary>
    public async Task Handle(ProxyDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }

    public async Task Handle(ProxyCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }

    public async Task Handle(ProxyModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }
}
