using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The tenants with the names asked for.
/// </summary>
[MessageContract]
public class GetTenantsByNamesResponse
{
    protected GetTenantsByNamesResponse()
    {
    }

    public GetTenantsByNamesResponse(TenantResource[] resources)
    {
        Resources = resources;
    }

    [Required]
    public TenantResource[] Resources { get; set; } = default!;
}
