/*
 * Announces that a user's external security groups were synchronized; it is marked Obsolete, so
 * any use is flagged and pointed to UserSecurityGroupsChangedEvent.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts
{
    [MessageContract]
    [Obsolete("Replaced by UserSecurityGroupsChangedEvent")]
    public class UserExternalSecurityGroupsSynchronizedEvent : IEvent
    {
        /// <summary>
        /// The protected parameterless constructor leaves UserId unset.
        /// </summary>
        protected UserExternalSecurityGroupsSynchronizedEvent()
        {
        }

        public UserExternalSecurityGroupsSynchronizedEvent(UserId userId)
        {
            UserId = userId;
        }

        [Required]
        public UserId UserId { get; }
    }
}
