/*
 * Announces that a user was modified, identified only by its required UserId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts
{
    [MessageContract]
    public class UserModifiedEvent : IEvent
    {
        public UserModifiedEvent(UserId userId)
        {
            UserId = userId;
        }

        [Required]
        public UserId UserId { get; }
    }
}
