/*
 * Reacts to a UserSessionRevokedEvent by invalidating the revoked session in the injected user
 * session cache, using the session id carried on the event.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Features.UserSessions.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.UserSessions.Rules.WhenAUserSessionIsRevoked
{
    public class InvalidateUserSessionCacheForRevokedUserSession : IEventuallyHandleEventOnEveryNode<UserSessionRevokedEvent>
    {
        private readonly IUserSessionCache userSessionCache;

        public InvalidateUserSessionCacheForRevokedUserSession(IUserSessionCache userSessionCache)
        {
            this.userSessionCache = userSessionCache;
        }

        public async Task Handle(UserSessionRevokedEvent userSessionRevokedEvent, CancellationToken cancellationToken)
        {
            // Awaiting a completed task only satisfies the async signature; the invalidation
            // itself runs synchronously.
            await Task.CompletedTask;

            userSessionCache.InvalidateCachedSession(userSessionRevokedEvent.UserSessionId);
        }
    }
}
