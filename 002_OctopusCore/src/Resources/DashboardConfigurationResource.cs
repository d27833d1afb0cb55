using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources;

/// <summary>
/// What a space's dashboard is narrowed to: projects, project groups, environments and tenants
/// by id, tenant, project and environment tags by canonical name, and how many projects to show.
/// Its id is null when the configuration's id is the space's own.
/// </summary>
public class DashboardConfigurationResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public ReferenceCollection IncludedProjectGroupIds { get; set; } = new();

    public ReferenceCollection<ProjectId> IncludedProjectIds { get; set; } = new();

    public ReferenceCollection<DeploymentEnvironmentId> IncludedEnvironmentIds { get; set; } = new();

    public ReferenceCollection<TenantId> IncludedTenantIds { get; set; } = new();

    public ReferenceCollection IncludedTenantTags { get; set; } = new();

    public ReferenceCollection IncludedProjectTags { get; set; } = new();

    public ReferenceCollection IncludedEnvironmentTags { get; set; } = new();

    public int? ProjectLimit { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
