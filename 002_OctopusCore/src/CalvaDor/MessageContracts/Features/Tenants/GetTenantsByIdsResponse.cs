using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The tenants with the ids asked for.
/// </summary>
[MessageContract]
public class GetTenantsByIdsResponse
{
    protected GetTenantsByIdsResponse()
    {
    }

    public GetTenantsByIdsResponse(TenantResource[] resources)
    {
        Resources = resources;
    }

    [Required]
    public TenantResource[] Resources { get; set; } = default!;
}
