/*
 * Decides whether a server task's process blocks the v2 pipeline because it contains an enabled
 * deploy-a-release step. The feature toggle is checked first. When the toggle is on, the rule
 * returns a compatible result without loading the process. Otherwise the process is fetched
 * through the data provider, and its resolved actions are filtered by action type and by the
 * enabled flag. A single matching action is enough to report one incompatibility, tagged with the
 * step-type feature.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

public class DeployAReleaseStepCompatibilityRule : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Public static list of the special variable names tied to this step type. It is built from a
    /// collection expression, so its contents are fixed when the type is initialised and are
    /// read-only to callers.
    /// </summary>
    public static readonly IReadOnlyCollection<string> VariablesCheckedByThisRule =
    [
        SpecialVariables.Action.DeployRelease.DeploymentCondition,
        SpecialVariables.Action.DeployRelease.ProjectId,
        SpecialVariables.Action.DeployRelease.Variables
    ];

    readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    readonly EnableEepsSelectionForDeployAReleaseStepFeatureToggle enableEepsSelectionForDeployAReleaseStepFeatureToggle;

    // There are many hidden dependencies this step has
    readonly string deployAReleaseStepType;

    public DeployAReleaseStepCompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider, EnableEepsSelectionForDeployAReleaseStepFeatureToggle enableEepsSelectionForDeployAReleaseStepFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.enableEepsSelectionForDeployAReleaseStepFeatureToggle = enableEepsSelectionForDeployAReleaseStepFeatureToggle;
        deployAReleaseStepType = SpecialVariables.Action.DeployRelease.ActionTypeName;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var toggleEnabled = await enableEepsSelectionForDeployAReleaseStepFeatureToggle.IsEnabled(cancellationToken);
        if (toggleEnabled)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        // A null process leaves no actions to inspect, so the task is treated as compatible
        // instead of failing.
        if (process == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // Disabled actions are filtered out, so a process whose only deploy-a-release step is
        // switched off still passes. ToArray materialises the matches only so their count can be
        // tested.
        var doesTheProcessIncludeDeployAReleaseStep = process.GetAllResolvedActions().Where(action => action.ActionType == deployAReleaseStepType && action.Enabled).ToArray();
        
        return doesTheProcessIncludeDeployAReleaseStep.Length != 0
            ? V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create(EEPSFeatures.StepTypes(deployAReleaseStepType), "The Deploy a Release step type is not configured to be used in the v2 pipeline"))
            : V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    public string RuleName() => "UsesDeployAReleaseStep";
}
