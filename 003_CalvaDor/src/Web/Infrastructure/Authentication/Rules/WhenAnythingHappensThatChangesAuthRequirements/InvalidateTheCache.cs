/*
 * Clears the web authentication cache when a space is deleted. Only the domain-event handler does
 * work, passing the web auth cache to the cache invalidator, while the older space-deleted event
 * handler completes without acting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Spaces.Events;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Spaces.Events;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Infrastructure.Authentication.Rules.WhenAnythingHappensThatChangesAuthRequirements;

public class InvalidateTheCache : IHandleEvent<SpaceDeletedEvent>, IHandleDomainEvent<SpaceDeletedDomainEvent>
{
    readonly IWebAuthCache webAuthCache;
    readonly ICacheInvalidator cacheInvalidator;

    public InvalidateTheCache(IWebAuthCache webAuthCache, ICacheInvalidator cacheInvalidator)
    {
        this.webAuthCache = webAuthCache;
        this.cacheInvalidator = cacheInvalidator;
    }
    
    /// <summary>
    /// Kept so the class still satisfies IHandleEvent&lt;SpaceDeletedEvent&gt;; deliveries of this
    /// event are accepted and ignored.
    /// </summary>
    [Obsolete("Now handled by the domain event")]
    public async Task Handle(SpaceDeletedEvent domainEvent, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Handle(SpaceDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(webAuthCache, cancellationToken);
    }
}
