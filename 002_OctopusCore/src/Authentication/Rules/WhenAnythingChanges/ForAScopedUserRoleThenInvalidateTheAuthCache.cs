/*
 * Clears the auth cache through the cache invalidator whenever a scoped user role is created,
 * modified or deleted. The three handlers are identical and read nothing from the event.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Users.Events;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges;

public class ForAScopedUserRoleThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator)
    : IHandleDomainEvent<ScopedUserRoleCreatedDomainEvent>,
        IHandleDomainEvent<ScopedUserRoleModifiedDomainEvent>,
        IHandleDomainEvent<ScopedUserRoleDeletedDomainEvent>
{
    /// <summary>
    /// The cancellation token is forwarded, so a cancelled dispatch can stop the invalidation.
    /// Awaiting means the handler completes after the cache invalidation finishes.
    /// </summary>
    public async Task Handle(ScopedUserRoleCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }

    public async Task Handle(ScopedUserRoleModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }

    public async Task Handle(ScopedUserRoleDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }
}
