/*
 * Request for the standard view of a user's permission set; it has the same shape as the
 * configuration request.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserPermissions.MessageContracts;

[MessageContract]
public class GetUserPermissionsRequest : IRequest<GetUserPermissionsRequest, GetUserPermissionsResponse>
{
    protected GetUserPermissionsRequest()
    {
    }

    public GetUserPermissionsRequest(UserId id)
    {
        Id = id;
    }

    [Optional] public SpaceId? SpaceId { get; set; }

    /// <summary>
    /// Required, yet null until assigned when the protected constructor is used.
    /// </summary>
    [Required] public UserId Id { get; set; } = null!;

    /// <summary>
    /// Defaults to false, so a request that omits it carries false.
    /// </summary>
    [Optional] public bool IncludeSystem { get; set; } = false;
}
