/*
 * Reply listing every user role as a resource array. The public constructor fills the array, which
 * is marked required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class GetAllUserRolesResponse
{
    protected GetAllUserRolesResponse() { }

    public GetAllUserRolesResponse(UserRoleResource[] userRoles)
    {
        UserRoles = userRoles;
    }

    [Required]
    public UserRoleResource[] UserRoles { get; set; }
}
