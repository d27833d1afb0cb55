/*
 * Records a failed login by the username as typed, which is required, and the client IP address,
 * which may be absent; it carries no UserId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts
{
    [MessageContract]
    public class UserLoginFailedEvent : IEvent
    {
        public UserLoginFailedEvent(string attemptedUsername, string userIpAddress)
        {
            AttemptedUsername = attemptedUsername;
            UserIpAddress = userIpAddress;
        }

        [Required]
        public string AttemptedUsername { get; }

        [Optional]
        public string UserIpAddress { get; }
    }
}
