/*
 * Request for a CSV export of tenants; it takes every filter from TenantsOverviewFilter and adds
 * nothing. Its protected constructor leaves SpaceId null for construction without arguments.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsCsvExportRequest : TenantsOverviewFilter,
    IRequest<GetTenantsCsvExportRequest, GetTenantsCsvExportResponse>
{
    public GetTenantsCsvExportRequest(SpaceId spaceId) : base(spaceId)
    {
    }

    protected GetTenantsCsvExportRequest()
    {
    }
}
