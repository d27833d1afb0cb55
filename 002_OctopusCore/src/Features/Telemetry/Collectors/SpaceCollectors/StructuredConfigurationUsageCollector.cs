/*
 * Reports, for one space or for all spaces, how many deployment and runbook actions have the JSON
 * configuration variables feature turned on, and which file extensions their target lists name.
 * Both entry points scope the two process stores and hand them to one shared routine. That routine
 * loads the processes that are not frozen and flattens them into actions. It keeps the actions
 * with the feature enabled, then tallies extensions from each action's newline-separated target
 * list. The stats object is returned paired with the collector's telemetry key.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Model.FeatureUsage;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class StructuredConfigurationUsageCollector : ISpaceTelemetryCollector
    {
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier>  runbookProcessDocumentStore;

        public StructuredConfigurationUsageCollector(IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore
        )
        {
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
        }

        public string TelemetryKey => "structuredConfiguration";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Scoping both stores to the space limits the queries below to that space's processes;
            // CollectForAllSpaces swaps in unpartitioned stores and reuses the same routine.
            var scopedDeploymentProcessStore = deploymentProcessDocumentStore.ForSpace(spaceId);
            var scopedRunbookProcessStore = runbookProcessDocumentStore.ForSpace(spaceId);

            var result = await GetStructuredConfigurationUsage(scopedDeploymentProcessStore, scopedRunbookProcessStore, cancellationToken);

            return new KeyValuePair<string, object>(TelemetryKey, result);
        }

        /// <summary>
        /// The feature counts as enabled when the action's enabled-features property exists and its
        /// value contains the JSON configuration variables feature name as a substring; the key
        /// check comes first so the indexer is never used on a missing key.
        /// </summary>
        static readonly Func<DeploymentAction, bool> IsStructuredConfigurationEnabled =
            x => x.Properties.ContainsKey(SpecialVariables.Action.EnabledFeatures) &&
                 x.Properties[SpecialVariables.Action.EnabledFeatures].Value.Contains("Octopus.Features.JsonConfigurationVariables");

        static async Task<StructuredConfigurationFeatureUsageStats> GetStructuredConfigurationUsage(
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> scopedDeploymentProcessStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> scopedRunbookProcessStore,
            CancellationToken cancellationToken)
        {
            // Frozen processes are left out of both queries, so only processes where IsFrozen is
            // false are counted.
            var deploymentProcesses = await scopedDeploymentProcessStore.Query().Where(d => !d.IsFrozen).ToListAsync(cancellationToken);
            var runbookProcesses = await scopedRunbookProcessStore.Query().Where(r => !r.IsFrozen).ToListAsync(cancellationToken);

            // Casting the deployment processes to IProcess lets both process lists be concatenated
            // and walked by the same step-to-action flattening.
            var allSteps = GetAllActions(deploymentProcesses.Cast<IProcess>().Concat(runbookProcesses));
            // Materialised once, because the list is enumerated twice: for its Count and again to
            // read target files.
            var enabledStructuredConfigurationFeature = allSteps.Where(IsStructuredConfigurationEnabled).ToList();

            // An action with the feature enabled but no targets property still adds to
            // StructuredConfigurationUsage but adds nothing to FileFormatUsages.
            var allTargetFileFields = enabledStructuredConfigurationFeature.Where(IsTargetFilesSet).Select(GetTargetFiles);
            var usages = GetFileFormatUsages(allTargetFileFields);

            return new StructuredConfigurationFeatureUsageStats
            {
                StructuredConfigurationUsage = enabledStructuredConfigurationFeature.Count, FileFormatUsages = usages
            };
        }

        static readonly Func<DeploymentAction, bool> IsTargetFilesSet = x => x.Properties.ContainsKey(SpecialVariables.Action.StructuredConfigurationVariablesTargets);
        static readonly Func<DeploymentAction, string> GetTargetFiles = x => x.Properties[SpecialVariables.Action.StructuredConfigurationVariablesTargets].Value;

        static IEnumerable<DeploymentAction> GetAllActions(IEnumerable<IProcess> allProcesses)
        {
            // Each process's resolved steps are expanded into their actions, giving one flat list
            // of actions across every process passed in.
            return allProcesses.SelectMany(process => process.GetResolvedSteps(), (process, step) => new { process, step })
                .SelectMany(a => a.step.Actions, (a, action) => action)
                .ToList();
        }

        /// <summary>
        /// Builds a map from file extension to the number of actions whose target list names that
        /// extension at least once per distinct line.
        /// </summary>
        static Dictionary<string, int> GetFileFormatUsages(IEnumerable<string> allTargetFileFields)
        {
            var usages = new Dictionary<string, int>();
            foreach (var allTargetFileField in allTargetFileFields)
            {
                // Targets are one per line, with either CRLF or LF endings. Distinct drops
                // repeated lines within one action, so "a.json\nb.json\na.json" adds 2 to "json",
                // while the same file in two different actions counts twice.
                var targetFilesForStep = allTargetFileField.Split(["\r\n", "\n"], StringSplitOptions.None).Distinct();
                foreach (var targetFile in targetFilesForStep)
                {
                    var targetFileSplit = targetFile.Split(".");
                    // The extension is the text after the last dot: "config/app.settings.json"
                    // gives "json", and a name with no dot, such as "Dockerfile", gives the whole
                    // name.
                    var fileFormat = targetFileSplit.Length == 0 ? "" : targetFileSplit[^1];
                    // Blank lines and names ending in a dot yield an empty extension and are not
                    // counted.
                    if (!fileFormat.IsNullOrEmpty())
                    {
                        // A new extension starts at zero so the increment below can always index
                        // the dictionary.
                        if (!usages.ContainsKey(fileFormat))
                        {
                            usages.Add(fileFormat, 0);
                        }

                        usages[fileFormat]++;
                    }
                }
            }

            return usages;
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            // The unscoped stores cover every space partition, so the totals span the whole
            // installation.
            var deploymentProcessStore = deploymentProcessDocumentStore.ForAllSpacePartitions();
            var runbookProcessStore = runbookProcessDocumentStore.ForAllSpacePartitions();

            var result = await GetStructuredConfigurationUsage(deploymentProcessStore, runbookProcessStore, cancellationToken);

            return new KeyValuePair<string, object>(TelemetryKey, result);
        }
    }
}
