/*
 * Returns the matching tenants as an array. The public constructor keeps the array it is given,
 * and the protected one leaves it null.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The tenants that matched.
/// </summary>
[MessageContract]
public class GetAllTenantsResponse
{
    protected GetAllTenantsResponse()
    {
    }

    public GetAllTenantsResponse(TenantResource[] tenants)
    {
        Tenants = tenants;
    }

    [Required]
    public TenantResource[] Tenants { get; set; } = default!;
}
