/*
 * Clears the whole authentication cache whenever a space is modified. The event's contents are
 * ignored: the cache invalidator receives the auth cache, performs the invalidation and honours
 * the cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Features.Spaces.Events;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;

namespace Octopus.Core.Features.Spaces.Rules.WhenASpaceIsModified
{
    public class InvalidateTheAuthCache : IHandleDomainEvent<SpaceModifiedDomainEvent>
    {
        readonly IAuthCache authCache;
        readonly ICacheInvalidator cacheInvalidator;
        
        public InvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator)
        {
            this.authCache = authCache;
            this.cacheInvalidator = cacheInvalidator;
        }
        
        public async Task Handle(SpaceModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            // The call is awaited, so handling of the domain event completes only after
            // invalidation finishes.
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }
    }
}
