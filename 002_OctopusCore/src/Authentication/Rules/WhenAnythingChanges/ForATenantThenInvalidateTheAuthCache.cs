/*
 * Invalidates the authorization cache when tenants change. Deleting a tenant always invalidates
 * it. Creating or modifying a tenant invalidates it only when the tenant's connected project IDs
 * make that necessary. Other tenant edits leave the cache as it is.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Tenants.Events;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges
{
    public class ForATenantThenInvalidateTheAuthCache : IHandleDomainEvent<TenantCreatedDomainEvent>,
                                                        IHandleDomainEvent<TenantModifiedDomainEvent>,
                                                        IHandleDomainEvent<TenantDeletedDomainEvent>
    {
        readonly IAuthCache authCache;
        private readonly ICacheInvalidator cacheInvalidator;

        public ForATenantThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator)
        {
            this.authCache = authCache;
            this.cacheInvalidator = cacheInvalidator;
        }

        public async Task Handle(TenantCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            // A new tenant with no connected projects leaves the cache untouched.
            if (domainEvent.Tenant.GetConnectedProjectIds().Any())
            {
                await cacheInvalidator.Invalidate(authCache, cancellationToken);
            }
        }

        public async Task Handle(TenantModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            // Compares the connected project IDs as sets, so order and duplicates don't count. A
            // change from {P1, P2} to {P2, P1} does not invalidate. Adding P3 or removing P1 does.
            if (!domainEvent.Tenant.GetConnectedProjectIds().ToHashSet().SetEquals(domainEvent.BeforeModifyConnectedProjectIds))
            {
                await cacheInvalidator.Invalidate(authCache, cancellationToken);
            }
        }

        public async Task Handle(TenantDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            // Deletion invalidates with no check on projects.
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }
    }
}
