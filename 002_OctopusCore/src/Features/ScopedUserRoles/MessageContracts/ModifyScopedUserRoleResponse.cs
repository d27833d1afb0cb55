/*
 * Response to a modify command, carrying the scoped user role as it stands after the update,
 * mapped to an API resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class ModifyScopedUserRoleResponse
    {
        public ModifyScopedUserRoleResponse(ScopedUserRoleResource resource)
        {
            ScopedUserRole = resource;
        }

        [Required] public ScopedUserRoleResource ScopedUserRole { get; set; }
    }
}
