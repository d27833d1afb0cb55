/*
 * Blocks the v2 pipeline for tasks whose process contains a health check step, unless the
 * health-check toggle is enabled. The toggle is read before the process is loaded, so an enabled
 * toggle skips the lookup entirely. A null process, or one with no matching action, also counts as
 * compatible. The result carries only an incompatibility reason and never rule information. The
 * rule name reports the step as unsupported rather than as in use.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

public class HealthCheckStepCompatibilityRule : IV2PipelineCompatibilityRule
{
    readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    readonly EnableEepsSelectionForHealthCheckStepFeatureToggle enableEepsSelectionForHealthCheckStepFeatureToggle;
    readonly string healthCheckStepType;

    public HealthCheckStepCompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        EnableEepsSelectionForHealthCheckStepFeatureToggle enableEepsSelectionForHealthCheckStepFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.enableEepsSelectionForHealthCheckStepFeatureToggle = enableEepsSelectionForHealthCheckStepFeatureToggle;
        // Resolved once here, so every call compares against the same type string.
        healthCheckStepType = SpecialVariables.Action.HealthCheck.ActionTypeName;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var toggleEnabled = await enableEepsSelectionForHealthCheckStepFeatureToggle.IsEnabled(cancellationToken);
        if (toggleEnabled)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // Matches on action type only, across all resolved actions. One match gives Length 1 and
        // one incompatibility, and several matches still give just one reason.
        var doesTheProcessIncludeHealthCheckStep = process.GetAllResolvedActions().Where(z => z.ActionType == healthCheckStepType).ToArray();
        
        return doesTheProcessIncludeHealthCheckStep.Length != 0
            ? V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create(EEPSFeatures.StepTypes(healthCheckStepType), "Health check step type is not configured to be used in the v2 pipeline"))
            : V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    public string RuleName() => "HealthCheckStepIsNotSupported";
}
