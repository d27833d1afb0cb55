using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Reads the tenants with the names given; every name must match exactly one tenant.
/// </summary>
[MessageContract]
public class GetTenantsByNamesRequest : IRequest<GetTenantsByNamesRequest, GetTenantsByNamesResponse>
{
    protected GetTenantsByNamesRequest()
    {
    }

    public GetTenantsByNamesRequest(TenantName[] names)
    {
        Names = names;
    }

    [Required]
    public TenantName[] Names { get; set; } = default!;
}
