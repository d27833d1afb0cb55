/*
 * Response wrapping the configuration view of a user's permission set as a single resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserPermissions.MessageContracts;

[MessageContract]
public class GetUserPermissionConfigurationResponse
{
    protected GetUserPermissionConfigurationResponse()
    {
    }

    /// <summary>
    /// The handler passes a fully built resource with its links already set.
    /// </summary>
    public GetUserPermissionConfigurationResponse(UserPermissionSetResource resource)
    {
        Resource = resource;
    }

    [Required] public UserPermissionSetResource Resource { get; set; } = null!;
}
