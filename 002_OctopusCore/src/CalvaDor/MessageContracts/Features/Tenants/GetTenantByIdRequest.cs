/*
 * Names one tenant and its space. Because the request is space scoped, it carries the space id,
 * and its interface names GetTenantByIdResponse as the reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Reads one tenant of a space by its id.
/// </summary>
[MessageContract]
public class GetTenantByIdRequest : IRequest<GetTenantByIdRequest, GetTenantByIdResponse>, ISpaceScoped
{
    protected GetTenantByIdRequest()
    {
    }

    /// <summary>
    /// The tenant id comes first and the space id second.
    /// </summary>
    public GetTenantByIdRequest(TenantId id, SpaceId spaceId)
    {
        Id = id;
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public TenantId Id { get; set; } = default!;
}
