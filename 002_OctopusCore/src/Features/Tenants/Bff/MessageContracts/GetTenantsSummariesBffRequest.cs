/*
 * Request for the tenant summaries of one space, answered by GetTenantsSummariesBffResponse. It
 * carries only the SpaceId set by its constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsSummariesBffRequest : IRequest<GetTenantsSummariesBffRequest, GetTenantsSummariesBffResponse>
{
    public GetTenantsSummariesBffRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required] public SpaceId SpaceId { get; set; }
}
