/*
 * Event message that signals a deleted user; it carries only the user's typed id, which is set
 * once and marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources.Users.Events
{
    [MessageContract]
    public class UserDeletedEvent : IEvent
    {
        public UserDeletedEvent(UserId userId)
        {
            UserId = userId;
        }

        [Required]
        public UserId UserId { get; }
    }
}
