/*
 * Response listing tenants as bare id and name pairs.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsSummariesBffResponse
{
    public GetTenantsSummariesBffResponse(TenantSummary[] tenantSummaries) => TenantSummaries = tenantSummaries;
    
    [Required]
    public TenantSummary[] TenantSummaries { get; set; }
}

/// <summary>
/// This top-level TenantSummary differs from the nested one in
/// GetAllTenantSummariesAcrossAllSpacesBffResponse, which also carries slug, logo, space and
/// disabled flag.
/// </summary>
public class TenantSummary
{
    public TenantSummary(TenantId id, string name)
    {
        Id = id;
        Name = name;
    }
    
    public TenantId Id { get; set; }
    public string Name { get; set; }
}
