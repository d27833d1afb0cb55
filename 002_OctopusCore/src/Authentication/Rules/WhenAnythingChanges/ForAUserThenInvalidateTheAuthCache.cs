/*
 * Invalidates the whole authorization cache when users change, over two delivery routes. Three
 * events about security groups and identity arrive through IEventuallyHandleEvent on the endpoint
 * named in the attribute. Four domain events cover a user being created, deleted or modified and
 * an API key being deleted. Every handler awaits the same invalidation with the caller's
 * cancellation token and does not read the event. Adding a new trigger means implementing the
 * matching interface and calling the invalidator in the same way.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges
{
    /// <summary>
    /// Names the endpoint that the eventually-handled events are taken from.
    /// </summary>
    [Endpoint("MessageBusEndpoint")]
    public class ForAUserThenInvalidateTheAuthCache : IEventuallyHandleEvent<UserExternalSecurityGroupsSynchronizedEvent>,
                                                      IEventuallyHandleEvent<UserSecurityGroupsChangedEvent>,
                                                      IEventuallyHandleEvent<UserIdentityChangedEvent>,
                                                      IHandleDomainEvent<UserCreatedDomainEvent>,
                                                      IHandleDomainEvent<UserDeletedDomainEvent>,
                                                      IHandleDomainEvent<ApiKeyDeletedDomainEvent>,
                                                      IHandleDomainEvent<UserModifiedDomainEvent>
    {
        readonly IAuthCache authCache;
        private readonly ICacheInvalidator cacheInvalidator;

        public ForAUserThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator)
        {
            this.authCache = authCache;
            this.cacheInvalidator = cacheInvalidator;
        }

        /// <summary>
        /// The interface still requires this handler, so it stays. The Obsolete mark makes the
        /// compiler warn any code that calls it directly.
        /// </summary>
        [System.Obsolete]
        public async Task Handle(UserExternalSecurityGroupsSynchronizedEvent e, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        public async Task Handle(UserSecurityGroupsChangedEvent e, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        public async Task Handle(UserIdentityChangedEvent e, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        public async Task Handle(UserCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        public async Task Handle(UserDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        /// <summary>
        /// Deleting an API key invalidates the cache in the same way as a change to the user.
        /// </summary>
        public async Task Handle(ApiKeyDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }

        public async Task Handle(UserModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await cacheInvalidator.Invalidate(authCache, cancellationToken);
        }
    }
}
