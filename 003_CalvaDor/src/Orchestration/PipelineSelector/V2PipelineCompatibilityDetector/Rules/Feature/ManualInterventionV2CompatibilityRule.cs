/*
 * Marks a server task as incompatible with the V2 pipeline when its process contains a manual
 * intervention action and the feature toggle for selecting such steps is off. The process is
 * fetched from the shared data provider. The toggle is read only after a manual intervention
 * action has been found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature
{
    public class ManualInterventionV2CompatibilityRule : IV2PipelineCompatibilityRule
    {
        /// <summary>
        /// Special variables tied to manual intervention steps, exposed as a public static list.
        /// </summary>
        public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = [
            SpecialVariables.Action.Manual.Instructions,
            SpecialVariables.Action.Manual.ResponsibleTeamIds,
            SpecialVariables.Action.Manual.BlockConcurrentDeployments
        ];

        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
        readonly EnableEepsSelectionForManualInterventionStepFeatureToggle enableEepsSelectionForManualInterventionStepFeatureToggle;

        public ManualInterventionV2CompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
            EnableEepsSelectionForManualInterventionStepFeatureToggle enableEepsSelectionForManualInterventionStepFeatureToggle)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
            this.enableEepsSelectionForManualInterventionStepFeatureToggle = enableEepsSelectionForManualInterventionStepFeatureToggle;
        }
        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
            // A missing process gives an empty action list, which counts as having no manual
            // intervention step.
            var actions = process?.GetAllResolvedActions().ToArray() ?? [];
            // Matching is by action type only, and a single matching action anywhere among the
            // resolved actions is enough.
            var hasManualInterventionStep = actions.Any(x => x.ActionType == SpecialVariables.Action.Manual.ActionTypeName);
            if (hasManualInterventionStep)
            {
                var enableEepsSelectionForManualInterventionStepFeatureToggleEnabled =
                    await enableEepsSelectionForManualInterventionStepFeatureToggle.IsEnabled(cancellationToken);

                // From here the flag means the step still blocks. An enabled toggle clears it, so
                // the step no longer counts as an incompatibility.
                hasManualInterventionStep = !enableEepsSelectionForManualInterventionStepFeatureToggleEnabled;
            }

            if (hasManualInterventionStep)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create($"Manual intervention step is not enabled for selection in the V2 pipeline"));
            }
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        public string RuleName()
        {
            return "ManualIntervention";
        }
    }
}
