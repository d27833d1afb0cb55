/*
 * Counts, per space or across all space partitions, the steps in non-frozen deployment and runbook
 * processes that contain at least one enabled action with automatic retry turned on. Both public
 * entry points only scope the two injected stores, via ForSpace or ForAllSpacePartitions. They
 * then hand the stores to CountRetryEnabledSteps, which loads the processes, flattens their
 * resolved steps and returns the total under the retryenabledsteps key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class RetryEnabledStepsCountCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;

    public RetryEnabledStepsCountCollector(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore)
    {
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.runbookProcessDocumentStore = runbookProcessDocumentStore;
    }

    public string TelemetryKey => "retryenabledsteps";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        return await CountRetryEnabledSteps(
            deploymentProcessDocumentStore.ForSpace(spaceId),
            runbookProcessDocumentStore.ForSpace(spaceId),
            cancellationToken);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        return await CountRetryEnabledSteps(
            deploymentProcessDocumentStore.ForAllSpacePartitions(),
            runbookProcessDocumentStore.ForAllSpacePartitions(),
            cancellationToken);
    }

    async Task<KeyValuePair<string, object>> CountRetryEnabledSteps(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> scopedDeploymentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> scopedRunbookStore,
        CancellationToken cancellationToken)
    {
        // Frozen processes are filtered out in the query. Both lists are fully loaded, one after
        // the other, before any step inspection happens in memory.
        var deploymentProcesses = await scopedDeploymentStore.Query()
            .Where(p => !p.IsFrozen)
            .ToListAsync(cancellationToken);

        var runbookProcesses = await scopedRunbookStore.Query()
            .Where(p => !p.IsFrozen)
            .ToListAsync(cancellationToken);

        // The cast gives both lists the common IProcess type so they can be concatenated. Each
        // resolved step becomes one bool, so a step with two enabled retrying actions still counts
        // once, and a step whose only retrying action is disabled counts zero.
        var stepsWithRetryEnabledActions = deploymentProcesses.Cast<IProcess>()
            .Concat(runbookProcesses)
            .SelectMany(p => p.GetResolvedSteps()
                .Select(s => s.Actions.Any(a => a.Enabled && a.HasAutoRetryEnabled())));

        var count = stepsWithRetryEnabledActions.Count(s => s);

        return new KeyValuePair<string, object>(TelemetryKey, count);
    }
}
