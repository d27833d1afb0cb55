using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.TagSets;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Reads the tenants that carry the tags given, each given by its canonical name or id.
/// </summary>
[MessageContract]
public class GetTenantsByTagsRequestV1 : IRequest<GetTenantsByTagsRequestV1, GetTenantsByTagsResponseV1>
{
    protected GetTenantsByTagsRequestV1()
    {
    }

    public GetTenantsByTagsRequestV1(TagCanonicalIdOrName[] tags)
    {
        Tags = tags;
    }

    [Required]
    public TagCanonicalIdOrName[] Tags { get; set; } = default!;
}
