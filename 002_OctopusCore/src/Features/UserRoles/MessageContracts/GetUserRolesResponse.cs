/*
 * Response carrying a collection of user role resources.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.MessageContracts;

[MessageContract]
public class GetUserRolesResponse
{
    protected GetUserRolesResponse()
    {
    }

    /// <summary>
    /// Receives the collection ready built; the response does not page or sort it.
    /// </summary>
    public GetUserRolesResponse(ResourceCollection<UserRoleResource> userRoles)
    {
        UserRoles = userRoles;
    }

    [Required] public ResourceCollection<UserRoleResource> UserRoles { get; set; } = null!;
}
