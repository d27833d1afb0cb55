/*
 * Announces that a user logged out and carries that user's id; its protected parameterless
 * constructor leaves UserId unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts
{
    [MessageContract]
    public class UserLoggedOutEvent : IEvent
    {
        protected UserLoggedOutEvent()
        {
        }

        public UserLoggedOutEvent(UserId userId)
        {
            UserId = userId;
        }

        [Required]
        public UserId UserId { get; }
    }
}
