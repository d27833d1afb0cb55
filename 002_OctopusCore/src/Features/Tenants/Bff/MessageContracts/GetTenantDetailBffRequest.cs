/*
 * Request for one tenant's detail within a space, answered by GetTenantDetailBffResponse as its
 * IRequest type arguments declare. The constructor sets the space and the tenant, and leaves the
 * missing-variables status off unless asked.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantDetailBffRequest : IRequest<GetTenantDetailBffRequest, GetTenantDetailBffResponse>
{
    public GetTenantDetailBffRequest(SpaceId spaceId, TenantId tenantId, bool includeMissingVariablesStatus = false)
    {
        SpaceId = spaceId;
        TenantId = tenantId;
        IncludeMissingVariablesStatus = includeMissingVariablesStatus;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required] public TenantId TenantId { get; set; }
    /// <summary>
    /// The constructor never sets IsDisabled, so it stays false unless assigned afterwards.
    /// </summary>
    [Optional] public bool IsDisabled { get; set; }
    [Optional] public bool IncludeMissingVariablesStatus { get; set; }
}
