/*
 * Request for the configuration view of a user's permission set, keyed by the required user id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserPermissions.MessageContracts;

[MessageContract]
public class GetUserPermissionConfigurationRequest : IRequest<GetUserPermissionConfigurationRequest, GetUserPermissionConfigurationResponse>
{
    protected GetUserPermissionConfigurationRequest()
    {
    }

    public GetUserPermissionConfigurationRequest(UserId id)
    {
        Id = id;
    }

    [Optional] public SpaceId? SpaceId { get; set; }

    [Required] public UserId Id { get; set; } = null!;

    /// <summary>
    /// Defaults to false when the caller leaves it unset; SpaceId likewise stays null unless given.
    /// </summary>
    [Optional] public bool IncludeSystem { get; set; } = false;
}
