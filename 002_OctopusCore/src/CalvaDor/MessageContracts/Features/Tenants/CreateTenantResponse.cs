/*
 * Wraps the new tenant's resource. The public constructor sets it, and the protected one leaves it
 * null until it is assigned.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The tenant that was created.
/// </summary>
[MessageContract]
public class CreateTenantResponse
{
    protected CreateTenantResponse()
    {
    }

    public CreateTenantResponse(TenantResource tenant)
    {
        Tenant = tenant;
    }

    [Required]
    public TenantResource Tenant { get; set; } = default!;
}
