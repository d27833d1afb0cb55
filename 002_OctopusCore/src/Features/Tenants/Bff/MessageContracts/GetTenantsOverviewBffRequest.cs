/*
 * Request for a paged tenants overview. It inherits every filter and sort member from
 * TenantsOverviewFilter and adds an optional page number and page size.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;


namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsOverviewBffRequest
    : TenantsOverviewFilter,
        IRequest<GetTenantsOverviewBffRequest, GetTenantsOverviewBffResponse>
{
    /// <summary>
    /// Both values are nullable and stay null when the caller supplies none.
    /// </summary>
    [Optional]
    public int? PageNumber { get; set; }

    [Optional]
    public int? PageSize { get; set; }

    public GetTenantsOverviewBffRequest(SpaceId spaceId) : base(spaceId)
    {
    }

    protected GetTenantsOverviewBffRequest()
    {
    }
}
