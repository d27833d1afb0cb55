using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Removes the uploaded logo (and any icon) of one tenant of a space.
/// </summary>
[MessageContract]
public class ClearTenantLogoCommand : ICommand<ClearTenantLogoCommand, ClearTenantLogoResponse>, ISpaceScoped
{
    protected ClearTenantLogoCommand()
    {
    }

    public ClearTenantLogoCommand(TenantId tenantId, SpaceId spaceId)
    {
        TenantId = tenantId;
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public TenantId TenantId { get; set; } = default!;
}
