/*
 * Counts configured execution containers in deployment and runbook processes, grouped by container
 * execution option, for telemetry. Both public collect methods pick a view of the two document
 * stores, either scoped to one space or spanning all space partitions. They pass that view to one
 * shared static helper and return the resulting array under the collector's key. The helper loads
 * the non-frozen processes, flattens them into actions through their resolved steps, keeps actions
 * with a configured container and counts them per option.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ExecutionContainersByOptionCountCollector : ISpaceTelemetryCollector
    {
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;

        public ExecutionContainersByOptionCountCollector(
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore)
        {
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
        }

        /// <summary>
        /// The same key labels the result of both collect methods, so per-space and all-space
        /// figures are reported under one name.
        /// </summary>
        public string TelemetryKey => "executioncontainersbyoption";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // ForSpace narrows both stores to the given space, so only that space's processes are
            // counted.
            var result = await GetExecutionContainersByOptionCount(deploymentProcessDocumentStore.ForSpace(spaceId),
                                                                   runbookProcessDocumentStore.ForSpace(spaceId),
                                                                   cancellationToken);

            return new KeyValuePair<string, object>(TelemetryKey, result);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            // Spanning all space partitions yields a single total across every space, not a
            // per-space breakdown.
            var result = await GetExecutionContainersByOptionCount(deploymentProcessDocumentStore.ForAllSpacePartitions(),
                                                                   runbookProcessDocumentStore.ForAllSpacePartitions(),
                                                                   cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, result);
        }

        /// <summary>
        /// Options that no action uses do not appear, and no processes gives an empty array.
        /// Example: actions with options A, A and B give [{A, 2}, {B, 1}].
        /// </summary>
        private static async Task<ExecutionContainerByOptionCount[]> GetExecutionContainersByOptionCount(
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookStore,
            CancellationToken cancellationToken)
        {         
            // We will use the number of containers count as a barometer on the interest in container based execution
            // Frozen processes will never have containers sorry about this
            // We really don't need to fetch everything from CosmosDb, but we are anticipating we will load all the
            // steps further down, and so will need to pull the whole document
            var deploymentProcesses = await deploymentStore.Query().Where(p => !p.IsFrozen).ToListAsync(cancellationToken);
            // Runs only after the deployment query finishes, so the two loads happen one after the
            // other.
            var runbookProcesses = await runbookStore.Query().Where(p => !p.IsFrozen).ToListAsync(cancellationToken);

            // Cast to IProcess lets the two differently typed lists be concatenated. The null
            // check comes before IsConfigured so it is never called on a missing container.
            return deploymentProcesses.Cast<IProcess>()
                .Concat(runbookProcesses)
                .SelectMany(process => process.GetResolvedSteps(),
                            (process, step) => new { process, step })
                .SelectMany(a => a.step.Actions,
                            (a, action) => action)
                .ToList()
                .Where(da => da.Container != null && da.Container.IsConfigured())
                .Select(da => new { Option = da.Container.GetContainerExecutionOption() })
                .GroupBy(da => da.Option)
                .Select(g => new ExecutionContainerByOptionCount()
                {
                    Option = g.Key,
                    Count = g.Count()
                })
                .ToArray();
        }
    }
}
