using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The tenants that carry the tags asked for.
/// </summary>
[MessageContract]
public class GetTenantsByTagsResponseV1
{
    protected GetTenantsByTagsResponseV1()
    {
    }

    public GetTenantsByTagsResponseV1(TenantResource[] resources)
    {
        Resources = resources;
    }

    [Required]
    public TenantResource[] Resources { get; set; } = default!;
}
