using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

/// <summary>
/// Reports a single total of container-configured actions across non-frozen deployment and runbook
/// processes, for one space or all spaces.
/// </summary>
public class ExecutionContainersCountCollector : ISpaceTelemetryCollector
{
    private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;

    public ExecutionContainersCountCollector(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore
    )
    {
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.runbookProcessDocumentStore = runbookProcessDocumentStore;
    }

    /// <summary>
    /// This key differs in casing style from the sibling collectors' keys; consumers match on the
    /// exact string.
    /// </summary>
    public string TelemetryKey => "executionContainers";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The count is boxed into the object value as an int, unlike the array shapes the sibling
        // collectors report.
        var executionContainersCount = await GetExecutionContainersCount(deploymentProcessDocumentStore.ForSpace(spaceId), runbookProcessDocumentStore.ForSpace(spaceId), cancellationToken);

        return new KeyValuePair<string, object>(TelemetryKey, executionContainersCount);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var executionContainersCount = await GetExecutionContainersCount(deploymentProcessDocumentStore.ForAllSpacePartitions(), runbookProcessDocumentStore.ForAllSpacePartitions(), cancellationToken);

        return new KeyValuePair<string, object>(TelemetryKey, executionContainersCount);
    }

    /// <summary>
    /// Returns zero when no process has a configured container; every matching action counts once,
    /// so the same step shared by several processes is counted once per process.
    /// </summary>
    private static async Task<int> GetExecutionContainersCount(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookStore,
        CancellationToken cancellationToken)
    {
        // We will use the number of containers count as a barometer on the interest in container based execution
        // Frozen processes will never have containers sorry about this
        // We really don't need to fetch everything from CosmosDb, but we are anticipating we will load all the
        // steps further down, and so will need to pull the whole document
        var deploymentProcesses = await deploymentStore.Query().Where(p => !p.IsFrozen).ToListAsync(cancellationToken);
        // Both queries must finish before the count starts, so the whole of both process sets is
        // loaded into memory first.
        var runbookProcesses = await runbookStore.Query().Where(p => !p.IsFrozen).ToListAsync(cancellationToken);

        return deploymentProcesses.Cast<IProcess>()
                                  .Concat(runbookProcesses)
                                  .SelectMany(process => process.GetResolvedSteps(), (process, step) => new { Process = process, Step = step })
                                  .SelectMany(result => result.Step.Actions, (result, action) => action)
                                  .Where(action => action.Container != null && action.Container.IsConfigured()) //This is only overly cautious, but serialized POCO means this could be null
                                  .Count();
    }
}
