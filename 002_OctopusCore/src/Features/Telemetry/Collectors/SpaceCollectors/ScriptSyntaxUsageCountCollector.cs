/*
 * Counts, for one space or for every space partition, how many script actions in non-frozen
 * deployment and runbook processes use each script syntax value, and reports the counts as a
 * single telemetry entry. Both public methods pass scoped document stores to
 * CountScriptSyntaxUsage, which loads the processes, flattens them to their actions and groups the
 * script actions by their syntax property. The resulting dictionary is serialized to JSON and
 * passed through UrlEncoder.Encode, or replaced by an empty string when no action qualified.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ScriptSyntaxUsageCountCollector : ISpaceTelemetryCollector
    {
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;

        public ScriptSyntaxUsageCountCollector(IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore)
        {
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
        }

        /// <summary>
        /// Read once per type; the query compares each action's ActionType to ActionTypeName and
        /// reads the action property named by Syntax.
        /// </summary>
        static readonly string ActionTypeName = SpecialVariables.Action.Script.ActionTypeName;
        static readonly string Syntax = SpecialVariables.Action.Script.Syntax;

        public string TelemetryKey => "scriptsyntax";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var syntaxUsageCounts = await CountScriptSyntaxUsage(
                deploymentStore: deploymentProcessDocumentStore.ForSpace(spaceId),
                runbookStore: runbookProcessDocumentStore.ForSpace(spaceId),
                cancellationToken: cancellationToken);

            // An empty count yields string.Empty rather than serialized empty JSON, so consumers
            // see an empty value when no script action in scope has a syntax set.
            return syntaxUsageCounts.Any()
                ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(syntaxUsageCounts)))
                : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var syntaxUsageCounts = await CountScriptSyntaxUsage(
                deploymentStore: deploymentProcessDocumentStore.ForAllSpacePartitions(),
                runbookStore: runbookProcessDocumentStore.ForAllSpacePartitions(),
                cancellationToken: cancellationToken);

            return syntaxUsageCounts.Any()
                ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(syntaxUsageCounts)))
                : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
        }

        /// <summary>
        /// Grouping is on the exact property value, so it is case-sensitive; for example, three
        /// script actions with syntax values X, X and Y give {X: 2, Y: 1}.
        /// </summary>
        static async Task<Dictionary<string, int>> CountScriptSyntaxUsage(IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookStore, CancellationToken cancellationToken)
        {
            // Frozen processes are excluded; both lists are fully loaded, and the grouping below
            // runs in memory over them.
            var deploymentProcesses = await deploymentStore.Query().Where(p => p.IsFrozen == false).ToListAsync(cancellationToken);
            var runbookProcesses = await runbookStore.Query().Where(p => p.IsFrozen == false).ToListAsync(cancellationToken);

            // The cast to IProcess gives both lists one element type so they can be concatenated,
            // and each resolved step then expands to its actions; actions lacking the syntax
            // property are dropped by the ContainsKey check before the indexer runs, as are those
            // whose value is null or empty.
            return (from steps in deploymentProcesses.Cast<IProcess>()
                        .Concat(runbookProcesses)
                        .SelectMany(process => process.GetResolvedSteps(), (process, step) => new { process, step })
                        .SelectMany(a => a.step.Actions, (a, action) => new { a, action })
                        .Where(a => a.action.ActionType == ActionTypeName)
                        .Where(a => a.action.Properties.ContainsKey(Syntax) && !string.IsNullOrEmpty(a.action.Properties[Syntax].Value))
                    group steps.action by steps.action.Properties[Syntax].Value
                into g
                    where g.Any()
                    select new
                    {
                        Syntax = g.Key,
                        Count = g.Count()
                    })
                .ToDictionary(x => x.Syntax, x => x.Count);
        }
    }
}
