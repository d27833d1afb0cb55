/*
 * Response carrying the user role resource after a modification.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class ModifyUserRoleResponse
{
    protected ModifyUserRoleResponse()
    {
    }

    /// <summary>
    /// Takes the resource to return; the protected constructor leaves it null.
    /// </summary>
    public ModifyUserRoleResponse(UserRoleResource userRole)
    {
        UserRole = userRole;
    }

    [Required] public UserRoleResource UserRole { get; set; } = null!;
}
