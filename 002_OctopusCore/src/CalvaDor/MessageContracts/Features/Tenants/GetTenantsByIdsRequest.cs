using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Reads the tenants with the ids given.
/// </summary>
[MessageContract]
public class GetTenantsByIdsRequest : IRequest<GetTenantsByIdsRequest, GetTenantsByIdsResponse>
{
    protected GetTenantsByIdsRequest()
    {
    }

    public GetTenantsByIdsRequest(TenantId[] ids)
    {
        Ids = ids;
    }

    [Required]
    public TenantId[] Ids { get; set; } = default!;
}
