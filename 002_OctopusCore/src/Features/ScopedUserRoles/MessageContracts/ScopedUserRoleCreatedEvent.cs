/*
 * Event naming a created scoped user role by its plain string id, which is set once in the
 * constructor and is read-only.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class ScopedUserRoleCreatedEvent : IEvent
    {
        public ScopedUserRoleCreatedEvent(string scopedUserRoleId)
        {
            ScopedUserRoleId = scopedUserRoleId;
        }

        [Required] public string ScopedUserRoleId { get; }
    }
}
