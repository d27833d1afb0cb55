/*
 * Event message carrying the id of a revoked user session. The id is marked required, and a
 * protected parameterless constructor lets the message be created without one.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserSessions.MessageContracts
{
    [MessageContract]
    public class UserSessionRevokedEvent : IEvent
    {
        public UserSessionRevokedEvent(UserSessionId userSessionId)
        {
            UserSessionId = userSessionId;
        }

        protected UserSessionRevokedEvent()
        {
        }

        [Required]
        public UserSessionId UserSessionId { get; }
    }
}
