/*
 * Request for a user's permission export, carrying the required user id and an optional space id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserPermissions.MessageContracts;

[MessageContract]
public class ExportUserPermissionsRequest : IRequest<ExportUserPermissionsRequest, ExportUserPermissionsResponse>
{
    /// <summary>
    /// Leaves Id at its null! default; it must be assigned through the setter before use.
    /// </summary>
    protected ExportUserPermissionsRequest()
    {
    }

    public ExportUserPermissionsRequest(UserId id)
    {
        Id = id;
    }

    [Optional] public SpaceId? SpaceId { get; set; }

    [Required] public UserId Id { get; set; } = null!;
}
