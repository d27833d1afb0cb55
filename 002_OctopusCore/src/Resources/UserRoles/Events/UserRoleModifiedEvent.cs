/*
 * Event message that signals a changed user role; the id is a plain string here, set once and
 * marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.UserRoles.Events
{
    [MessageContract]
    public class UserRoleModifiedEvent : IEvent
    {
        public UserRoleModifiedEvent(string userRoleId)
        {
            UserRoleId = userRoleId;
        }

        [Required]
        public string UserRoleId { get; }
    }
}
