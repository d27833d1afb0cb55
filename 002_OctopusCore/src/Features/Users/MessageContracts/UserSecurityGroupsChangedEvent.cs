/*
 * Announces that a user's security groups changed, carrying the required UserId of that user.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts
{
    [MessageContract]
    public class UserSecurityGroupsChangedEvent : IEvent
    {
        public UserSecurityGroupsChangedEvent(UserId userId)
        {
            UserId = userId;
        }

        [Required]
        public UserId UserId { get; }
    }
}
