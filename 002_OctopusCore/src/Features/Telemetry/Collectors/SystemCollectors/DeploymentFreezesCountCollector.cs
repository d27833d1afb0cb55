/*
 * Reports deployment freeze counts as three system telemetry entries returned together: the total,
 * the tenanted subset and the project-owned subset. All counts span every space partition rather
 * than a single space.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class DeploymentFreezesCountCollector : ISystemTelemetryCollectionCollector
{
    readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezesDocumentStore;

    public DeploymentFreezesCountCollector(IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezesDocumentStore)
    {
        this.deploymentFreezesDocumentStore = deploymentFreezesDocumentStore;
    }

    public string TelemetryKey => "deploymentfreezes";
    /// <summary>
    /// The sub-keys extend the base key with a dot, giving "deploymentfreezes.tenanted" and
    /// "deploymentfreezes.project". Because the three keys differ, the Add calls below cannot
    /// collide.
    /// </summary>
    public string TelemetryTenantedKey => $"{TelemetryKey}.tenanted";
    public string TelemetryProjectKey => $"{TelemetryKey}.project";

    public async Task<Dictionary<string, dynamic?>> Collect(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var telemetry = new Dictionary<string, dynamic?>
        {
            { TelemetryKey, deploymentFreezesDocumentStore.ForAllSpacePartitions().Query().Count() }
        };

        var allFreezes = deploymentFreezesDocumentStore.ForAllSpacePartitions().Query().ToList();
        telemetry.Add(
            TelemetryTenantedKey,
            allFreezes.Where(f =>
                    f.TenantProjectEnvironmentScope.Any() && f.ProjectEnvironmentScope.None())
                .Count());
        telemetry.Add(
            TelemetryProjectKey,
            allFreezes.Where(f => f.OwnerId != null).Count());

        return telemetry;
    }
}
