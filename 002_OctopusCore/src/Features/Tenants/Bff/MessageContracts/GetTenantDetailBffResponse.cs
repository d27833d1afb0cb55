/*
 * Response wrapping one tenant's detail: its name, slug, disabled flag, tags, logo link and
 * projects, each project with its environments and a missing-variables flag.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantDetailBffResponse
{
    public GetTenantDetailBffResponse(TenantsDetailTenant tenant) => Tenant = tenant;

    [Required] public TenantsDetailTenant Tenant { get; set; }
}

public class TenantsDetailTenant
{
    /// <summary>
    /// Strings and arrays default to empty rather than null, so readers need no null checks for
    /// unset members.
    /// </summary>
    public string Name { get; set; } = "";
    public TenantId Id { get; set; }
    public string Slug { get; set; } = "";
    public bool IsDisabled { get; set; }

    public TenantTagSummary[] Tags { get; set; } = Array.Empty<TenantTagSummary>();
    public TenantsDetailProject[] Projects { get; set; } = Array.Empty<TenantsDetailProject>();
    public string LogoLink { get; set; } = "";
}

public class TenantsDetailProject
{
    public string Name { get; set; } = "";
    public ProjectId Id { get; set; }
    /// <summary>
    /// Environments are plain strings, not typed ids.
    /// </summary>
    public string[] Environments { get; set; } = Array.Empty<string>();
    public bool HasMissingVariables { get; set; }
    public string LogoLink { get; set; } = "";
}
