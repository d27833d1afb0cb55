/*
 * Reply to a create-role command, holding the created role as a required resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class CreateUserRoleResponse
{
    public CreateUserRoleResponse(UserRoleResource userRole)
    {
        UserRole = userRole;
    }

    [Required]
    public UserRoleResource UserRole { get; set; }
}
