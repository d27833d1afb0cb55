/*
 * Response contract with a page of project tenants and two counts: one for all tenants and one for
 * the tenants left after filtering. Each ProjectTenant row lists its environments as reference
 * items and has flags for missing variables and disabled state.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsForProjectBffResponse
{
    public GetTenantsForProjectBffResponse(int totalTenantCount, int filteredTenantCount, ProjectTenant[] tenants)
    {
        TotalTenantCount = totalTenantCount;
        FilteredTenantCount = filteredTenantCount;
        Tenants = tenants;
    }

    [Required]
    public int TotalTenantCount { get; set; }

    [Required]
    public int FilteredTenantCount { get; set; }

    [Required]
    public ProjectTenant[] Tenants { get; set; }
}

public class ProjectTenant
{
    public TenantId Id { get; set; }
    /// <summary>
    /// Name and LogoLink default to empty strings and Environments to an empty list, so a row built
    /// without setting them holds no null there.
    /// </summary>
    public string Name { get; set; } = "";
    public List<ReferenceDataItem> Environments { get; set; } = new();
    public bool HasMissingVariables { get; set; }
    public string LogoLink { get; set; } = "";

    public bool IsDisabled { get; set; }
}
