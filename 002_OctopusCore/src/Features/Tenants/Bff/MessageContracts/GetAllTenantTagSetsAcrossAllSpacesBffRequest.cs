/*
 * Request for tenant tag sets across all spaces. It has two optional string filters: one keeps
 * only a named space and the other leaves one out, and null or empty means no filtering.
 */
using System.ComponentModel;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[Experimental]
public class GetAllTenantTagSetsAcrossAllSpacesBffRequest : IRequest<GetAllTenantTagSetsAcrossAllSpacesBffRequest, GetAllTenantTagSetsAcrossAllSpacesBffResponse>
{
    [Description("Filter results to tagset in space")]
    [Optional]
    public string? FilterBySpace { get; set; }
    
    [Description("Filter results to tagset not in space")]
    [Optional]
    public string? FilterByExcludedSpace { get; set; }
}
