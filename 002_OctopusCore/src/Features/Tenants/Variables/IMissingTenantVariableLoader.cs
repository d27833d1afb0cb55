using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Variables;

public interface IMissingTenantVariableLoader
{
    /// <summary>
    /// Unlike the tenant-only and scoped overloads below, this overload's summary does not say
    /// prompt variables are dropped.
    /// </summary>
    Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(
        IEnumerable<TenantId> tenantIds,
        IEnumerable<ProjectId> projectIds,
        IEnumerable<DeploymentEnvironmentId> environmentIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Evaluates tenant variables, then drops any that are tenant prompts (project/library
    /// variables whose value must be entered at deploy time). Prompt variables are gated
    /// elsewhere (deployment preview / scheduled triggers) rather than treated as missing
    /// for generic preconditions.
    /// </summary>
    Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(
        IEnumerable<TenantId> tenantIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Scoped single/multiple-row variant of <see cref="Load(IEnumerable{TenantId}, IEnumerable{ProjectId}, IEnumerable{DeploymentEnvironmentId}, CancellationToken)"/>.
    /// Returns all non-prompt missing tenant variables within the requested scope.
    /// </summary>
    Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(
        TenantId tenantId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Compound scoped variant, includes a "tenant prompt" to include project / library tenant variables
    /// that are "missing".
    /// </summary>
    Task<ILookup<TenantId, EvaluatedTenantVariable>> LoadAny(
        TenantId tenantId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        CancellationToken cancellationToken);
}
