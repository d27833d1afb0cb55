/*
 * Response wrapping the standard view of a user's permission set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserPermissions.MessageContracts;

[MessageContract]
public class GetUserPermissionsResponse
{
    protected GetUserPermissionsResponse()
    {
    }

    /// <summary>
    /// Receives the resource built by the permissions handler, links included.
    /// </summary>
    public GetUserPermissionsResponse(UserPermissionSetResource resource)
    {
        Resource = resource;
    }

    [Required] public UserPermissionSetResource Resource { get; set; } = null!;
}
