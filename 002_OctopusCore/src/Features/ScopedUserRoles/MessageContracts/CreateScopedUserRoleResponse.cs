/*
 * Response to a create command, carrying the created scoped user role as an API resource, which
 * the contract marks required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class CreateScopedUserRoleResponse
    {
        public CreateScopedUserRoleResponse(ScopedUserRoleResource resource)
        {
            ScopedUserRole = resource;
        }

        [Required] public ScopedUserRoleResource ScopedUserRole { get; set; }
    }
}
