/*
 * Event message that signals a deleted user role; it carries only the role's typed id, which is
 * set once in the constructor and marked required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.UserRoles.Events
{
    [MessageContract]
    public class UserRoleDeletedEvent : IEvent
    {
        public UserRoleDeletedEvent(UserRoleId userRoleId)
        {
            UserRoleId = userRoleId;
        }

        [Required]
        public UserRoleId UserRoleId { get; }
    }
}
