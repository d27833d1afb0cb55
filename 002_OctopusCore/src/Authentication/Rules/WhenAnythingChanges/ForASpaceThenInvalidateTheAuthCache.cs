/*
 * Clears the auth cache through the cache invalidator when a space is added, modified or deleted.
 * All three handlers behave the same way and ignore the event data.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Spaces.Events;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges;

public class ForASpaceThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator) : IHandleDomainEvent<SpaceAddedDomainEvent>,
    IHandleDomainEvent<SpaceModifiedDomainEvent>, IHandleDomainEvent<SpaceDeletedDomainEvent>
{
    public async Task Handle(SpaceAddedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }

    public async Task Handle(SpaceModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }

    /// <summary>
    /// Deletion is handled like the other events: the whole cache is invalidated, with no per-space
    /// removal.
    /// </summary>
    public async Task Handle(SpaceDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }
}
