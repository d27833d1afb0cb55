using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Resources;

/// <summary>
/// The deployment dashboard as one user may see it: its projects, environments, project groups
/// and tenants, and one item for each deployment shown in a cell. IsFiltered tells whether the
/// dashboard configuration narrowed what is shown; ProjectLimit is recorded, not applied.
/// </summary>
public class DashboardResource
{
    public List<DashboardProjectResource> Projects { get; set; } = new();

    public List<DashboardEnvironmentResource> Environments { get; set; } = new();

    public List<DashboardProjectGroupResource> ProjectGroups { get; set; } = new();

    public List<DashboardTenantResource> Tenants { get; set; } = new();

    public List<DashboardItemResource> Items { get; set; } = new();

    public int? ProjectLimit { get; set; }

    public bool IsFiltered { get; set; }
}

/// <summary>
/// A project as the dashboard shows it, with the environments its lifecycles reach.
/// </summary>
public class DashboardProjectResource : Resource
{
    public string Name { get; set; } = default!;

    public string Slug { get; set; } = default!;

    public bool IsDisabled { get; set; }

    public string ProjectGroupId { get; set; } = default!;

    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();

    public TenantedDeploymentMode TenantedDeploymentMode { get; set; }

    public bool CanPerformUntenantedDeployment { get; set; }
}

/// <summary>
/// An environment as the dashboard shows it: a column.
/// </summary>
public class DashboardEnvironmentResource : Resource
{
    public string Name { get; set; } = default!;
}

/// <summary>
/// A project group as the dashboard shows it, with the environments its projects reach.
/// </summary>
public class DashboardProjectGroupResource : Resource
{
    public string Name { get; set; } = default!;

    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();
}

/// <summary>
/// A tenant as the dashboard shows it: the environments it is connected to for each project and
/// its tags. The untenanted row is a tenant resource without an id.
/// </summary>
public class DashboardTenantResource
{
    public string? Id { get; set; }

    public string Name { get; set; } = default!;

    public IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; set; } = new Dictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>();

    public ReadOnlyReferenceCollection TenantTags { get; set; } = new();

    public bool IsDisabled { get; set; }

    public LinkCollection Links { get; set; } = new();
}
