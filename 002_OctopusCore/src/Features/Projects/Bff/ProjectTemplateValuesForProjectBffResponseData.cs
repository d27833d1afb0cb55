/*
 * Carries the inputs the builder reads for one request: the project, the candidate tenants, the
 * environments the project may use keyed by id, the tenant variable lookup and the tenants' logo
 * links.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff;

public class ProjectTemplateValuesForProjectBffResponseData(
    Project project,
    IReadOnlyCollection<Tenant> tenants,
    IReadOnlyDictionary<DeploymentEnvironmentId, StaticDeploymentEnvironment> allowedEnvironments,
    TenantVariablesLookup tenantVariables,
    IReadOnlyDictionary<TenantId, string> tenantLogoLinks)
{
    public Project Project { get; } = project;
    public IReadOnlyCollection<Tenant> Tenants { get; } = tenants;
    /// <summary>
    /// Only environments in this map can appear in results; a tenant's connected environment that
    /// is missing here is dropped.
    /// </summary>
    public IReadOnlyDictionary<DeploymentEnvironmentId, StaticDeploymentEnvironment> AllowedEnvironments { get; } = allowedEnvironments;
    public TenantVariablesLookup TenantVariables { get; } = tenantVariables;
    /// <summary>
    /// A tenant absent from this map gets an empty logo link.
    /// </summary>
    public IReadOnlyDictionary<TenantId, string> TenantLogoLinks { get; } = tenantLogoLinks;
}
