using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The page of tenants, with the total and the links to the pages beside it.
/// </summary>
[MessageContract]
public class GetTenantsResponse
{
    protected GetTenantsResponse()
    {
    }

    public GetTenantsResponse(ResourceCollection<TenantResource> tenants)
    {
        Tenants = tenants;
    }

    [Required]
    public ResourceCollection<TenantResource> Tenants { get; set; } = default!;
}
