/*
 * Computes release notes and change details for a deployment and renders a deployment-changes
 * template. Release changes are gathered asynchronously through a query executor, using the
 * project's releases, the environment and an optional tenant. They can then be written into a
 * variable collection and used when expanding the template with project, environment, tenant,
 * target and channel data.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IDeploymentWorkItemCalculator
{
    Task<List<ReleaseChanges>> GetDeploymentReleaseNotes(IOctopusQueryExecutor queryExecutor, Release release, IReadOnlyCollection<Release> releasesForProject, DeploymentEnvironmentBase environment, Tenant? tenant, bool discreteChannelRelease, CancellationToken cancellationToken);

    // Note that variables will be modified by this call
    void CollectReleaseChanges(VariableCollection variables, IList<ReleaseChanges> releaseChanges);
    /// <summary>
    /// Target ids map to display names, and the channel may be null.
    /// </summary>
    string ExpandDeploymentChangesTemplate(Project project, string template, MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId environmentId, MessageContracts.Features.Tenants.TenantId tenantId, IDictionary<string, string> availableTargetIdsAndNames, VariableCollection variables, Channel? channel);
}
