/*
 * Domain event raised when a user session is revoked; it holds the session object, and ToApiEvent
 * maps it to a message that carries only the session's Id.
 */
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.UserSessions.Events
{
    public class UserSessionRevokedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public UserSessionRevokedDomainEvent(UserSession userSession)
        {
            UserSession = userSession;
        }

        public UserSession UserSession { get; }

        public IEvent ToApiEvent()
        {
            return new UserSessionRevokedEvent(UserSession.Id);
        }
    }
}
