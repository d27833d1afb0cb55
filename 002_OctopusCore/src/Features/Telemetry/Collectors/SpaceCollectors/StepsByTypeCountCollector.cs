/*
 * Counts the actions of each type across non-frozen deployment and runbook processes, for one
 * space or all space partitions, and returns one telemetry entry per action type rather than a
 * single entry. Both public methods pass scoped stores to CountExecutionContainers, which loads
 * both process lists, flattens each process's resolved steps into their actions, groups the
 * actions by lowercased type and maps each group through StepByTypeCount into a dictionary of
 * boxed counts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Threading;
using System;
using System.Linq;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    /// <summary>
    /// Intermediate pair for one action type and its count, built per group before the values are
    /// copied into the returned dictionary.
    /// </summary>
    public class StepByTypeCount
    {
        public string ActionType { set; get; }
        public int Count { set; get; }
    }

    public class StepsByTypeCountCollector : ISpaceTelemetryCollectionCollector
    {
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;

        public StepsByTypeCountCollector(IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore)
        {
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
        }

        public string TelemetryKey => "StepsByType";

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            return await CountExecutionContainers(deploymentProcessDocumentStore.ForSpace(spaceId), runbookProcessDocumentStore.ForSpace(spaceId), cancellationToken);
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            return await CountExecutionContainers(deploymentProcessDocumentStore.ForAllSpacePartitions(), runbookProcessDocumentStore.ForAllSpacePartitions(), cancellationToken);
        }

        /// <summary>
        /// ToDictionary cannot meet a duplicate key because each group key is already distinct and
        /// lowercasing it again changes nothing; with no processes or actions the result is an
        /// empty dictionary.
        /// </summary>
        static async Task<Dictionary<string, object>> CountExecutionContainers(
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> scopedDeploymentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> scopedRunbookStore,
            CancellationToken cancellationToken)
        {
            var deploymentProcesses = await scopedDeploymentStore.Query()
                .Where(p => !p.IsFrozen)
                .ToListAsync(cancellationToken);

            var runbookProcesses = await scopedRunbookStore.Query()
                .Where(p => !p.IsFrozen)
                .ToListAsync(cancellationToken);

            // Counts are per action, not per step: a step holding two actions adds two, and a
            // deployment process and a runbook each with one action of the same type give that
            // type a count of 2. A null ActionType would throw in ToLowerInvariant, so every
            // action is expected to have one.
            var allSteps = deploymentProcesses.Cast<IProcess>()
                .Concat(runbookProcesses)
                .SelectMany(process => process.GetResolvedSteps(), (process, step) => new { process, step })
                .SelectMany(a => a.step.Actions, (a, action) => action)
                .ToList();

            // Keys are lowercased invariantly so the reported type names have a consistent case.
            // For example, an action type of "Octopus.Script" becomes the key "octopus.script".
            // Grouping happens on the lowercased action type, so types differing only in case share one key.
            return allSteps.GroupBy(action => action.ActionType.ToLowerInvariant())
                .Select(g => new StepByTypeCount
                {
                    ActionType = g.Key.ToLowerInvariant(),
                    Count = g.Count()
                })
                .ToDictionary(s => s.ActionType, s => (object)s.Count);
        }
    }
}
