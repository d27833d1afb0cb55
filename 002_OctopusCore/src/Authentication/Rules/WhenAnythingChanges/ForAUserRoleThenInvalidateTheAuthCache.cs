/*
 * Invalidates the whole authorization cache when a user role is modified or deleted, without
 * reading the event. This class does not handle the creation of a user role. Each handler awaits
 * the invalidator with the caller's cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Users.Events;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges
{
    public class ForAUserRoleThenInvalidateTheAuthCache : IHandleDomainEvent<UserRoleModifiedDomainEvent>,
                                                          IHandleDomainEvent<UserRoleDeletedDomainEvent>
    {
        readonly IAuthCache authCache;
        private readonly ICacheInvalidator cacheInvalidator;

        public ForAUserRoleThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator)
        {
            this.authCache = authCache;
            this.cacheInvalidator = cacheInvalidator;
        }

        public async Task Handle(UserRoleModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        public async Task Handle(UserRoleDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }
    }
}
