/*
 * Response carrying a single user role resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class GetUserRoleByIdResponse
{
    protected GetUserRoleByIdResponse()
    {
    }

    public GetUserRoleByIdResponse(UserRoleResource userRole)
    {
        UserRole = userRole;
    }

    /// <summary>
    /// The null! only silences the nullable warning; the value stays null until set.
    /// </summary>
    [Required]
    public UserRoleResource UserRole { get; set; } = null!;
}
