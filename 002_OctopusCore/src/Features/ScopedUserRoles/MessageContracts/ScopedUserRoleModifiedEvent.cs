/*
 * Event naming a modified scoped user role by its typed ScopedUserRoleId, where the created event
 * uses a string; the id is read-only after construction.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class ScopedUserRoleModifiedEvent : IEvent
    {
        public ScopedUserRoleModifiedEvent(ScopedUserRoleId scopedUserRoleId)
        {
            ScopedUserRoleId = scopedUserRoleId;
        }

        [Required] public ScopedUserRoleId ScopedUserRoleId { get; }
    }
}
