using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Reads the logo of one tenant of a space: its icon, the default logo or the uploaded image.
/// </summary>
[MessageContract]
public class GetTenantLogoRequest : IRequest<GetTenantLogoRequest, GetTenantLogoResponse>, ISpaceScoped
{
    protected GetTenantLogoRequest()
    {
    }

    public GetTenantLogoRequest(TenantId id, SpaceId spaceId)
    {
        Id = id;
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public TenantId Id { get; set; } = default!;
}
