/*
 * Handles the created, modified and deleted domain events for teams by invalidating the whole
 * authorization cache through the cache invalidator. None of the handlers reads the event's
 * content, so any team change, however small, clears the cache. Each handler awaits the
 * invalidation and passes the caller's cancellation token to it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Users.Events;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges
{
    public class ForATeamThenInvalidateTheAuthCache : IHandleDomainEvent<TeamCreatedDomainEvent>,
                                                      IHandleDomainEvent<TeamModifiedDomainEvent>,
                                                      IHandleDomainEvent<TeamDeletedDomainEvent>
    {
        /// <summary>
        /// The cache being cleared. It is never read here, only handed to the invalidator.
        /// </summary>
        readonly IAuthCache authCache;
        private readonly ICacheInvalidator cacheInvalidator;

        public ForATeamThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator)
        {
            this.authCache = authCache;
            this.cacheInvalidator = cacheInvalidator;
        }

        public async Task Handle(TeamCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        public async Task Handle(TeamModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        public async Task Handle(TeamDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }
    }
}
