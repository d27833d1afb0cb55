using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public interface ITenantMissingVariableFinder
{
    /// <summary>
    /// Each collection narrows the tenant, project and environment combinations that are searched;
    /// results stream back lazily.
    /// </summary>
    IAsyncEnumerable<MissingTenantVariable> Find(
        ReferenceCollection<TenantId> tenantIds,
        ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<DeploymentEnvironmentId> environmentIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Same scope as Find, but answers only whether any missing variable exists, for gates that
    /// need no list.
    /// </summary>
    Task<bool> ContainsAny(
        ReferenceCollection<TenantId> tenantIds,
        ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<DeploymentEnvironmentId> environmentIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Missing common (non-project) tenant variables: evaluated tenant variable templates for the
    /// given tenant × project × environment combinations that have no corresponding saved
    /// tenant variable value (including <see cref="TenantVariable.IsOwned"/> library-synced tenant
    /// rows). Does not treat project-owned tenant variable rows as satisfying the gate.
    /// </summary>
    IAsyncEnumerable<MissingTenantVariableV2> FindMissingCommonVariables(
        ReferenceCollection<TenantId> tenantIds,
        ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<DeploymentEnvironmentId> environmentIds,
        CancellationToken cancellationToken,
        bool includeVariablesWithDefaults = true);

    /// <summary>
    /// Missing project-defined tenant variables (<c>TenantVariableProject</c>,
    /// <c>TenantVariableProjectPrompted</c>), only variables, not templates.
    /// Evaluated templates for the given tenant × project × environment combinations that have no
    /// corresponding saved <see cref="TenantVariable"/> for the same project (row <see cref="Octopus.Core.Model.Variables.TenantVariable.IsOwned"/> is not considered).
    /// Does not treat library-owned tenant variable rows as satisfying the gate.
    /// </summary>
    IAsyncEnumerable<MissingTenantVariableV2> FindMissingProjectVariables(
        ReferenceCollection<TenantId> tenantIds,
        ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<DeploymentEnvironmentId> environmentIds,
        CancellationToken cancellationToken,
        bool includeVariablesWithDefaults = true);
}
