/*
 * Marks the v2 pipeline as incompatible when the task's process contains an email step and the
 * email-step toggle is off. The order of checks affects cost: an enabled toggle returns a
 * compatible result before the process is fetched. Otherwise a null process counts as compatible,
 * and any resolved action of the email type produces one incompatibility reason. Neither
 * compatible case attaches rule information.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

public class EmailStepCompatibilityRule : IV2PipelineCompatibilityRule
{
    readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    readonly EnableEepsSelectionForEmailStepFeatureToggle enableEepsSelectionForEmailStepFeatureToggle;

    // There are many hidden dependencies this step has
    readonly string emailStepType;

    public EmailStepCompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        EnableEepsSelectionForEmailStepFeatureToggle enableEepsSelectionForEmailStepFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.enableEepsSelectionForEmailStepFeatureToggle = enableEepsSelectionForEmailStepFeatureToggle;
        // The type name comes from the shared special-variable constants, so the comparison below
        // and the reported feature use the same string.
        emailStepType = SpecialVariables.Action.Email.ActionTypeName;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var toggleEnabled = await enableEepsSelectionForEmailStepFeatureToggle.IsEnabled(cancellationToken);
        if (toggleEnabled)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // Any action of the email type matches, enabled or not. For example, a process with one
        // disabled email action still gives Length 1 and so an incompatibility.
        var doesTheProcessIncludeEmailStep = process.GetAllResolvedActions().Where(action => action.ActionType == emailStepType).ToArray();
        
        return doesTheProcessIncludeEmailStep.Length != 0
            ? V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create(EEPSFeatures.StepTypes(emailStepType), "The Email step type is not configured to be used in the v2 pipeline"))
            : V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    public string RuleName() => "UsesEmailStep";
}
