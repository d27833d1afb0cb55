/*
 * Records a successful login with the required UserId of the user who logged in, plus the username
 * as typed and the client IP address, both optional.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts
{
    [MessageContract]
    public class UserLoginSucceededEvent : IEvent
    {
        public UserLoginSucceededEvent(UserId userId, string attemptedUsername, string userIpAddress)
        {
            UserId = userId;
            AttemptedUsername = attemptedUsername;
            UserIpAddress = userIpAddress;
        }

        [Required]
        public UserId UserId { get; }

        [Optional]
        public string AttemptedUsername { get; }

        [Optional]
        public string UserIpAddress { get; }
    }
}
