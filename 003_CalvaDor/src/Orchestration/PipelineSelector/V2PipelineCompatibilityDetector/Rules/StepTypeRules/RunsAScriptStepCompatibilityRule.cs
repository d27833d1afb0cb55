/*
 * Flags a process that contains at least one script-type action while the manifest variables
 * switch on raw scripting. A missing process or a missing manifest variable set counts as
 * compatible. When raw scripting is on, the feature toggle decides the outcome. If the toggle is
 * enabled, the result is an informational note; otherwise it is an incompatibility with the same
 * message under the RawScripting feature.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

/// <summary>
/// Checks if the project contains a script step with raw scripting possible. 
/// </summary>
public class RunsAScriptStepCompatibilityRule : IV2PipelineCompatibilityRule
{
    readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    readonly BaseTagTesterFactory tagTesterFactory;
    readonly AllowRawScriptsOnResilientPipelineFeatureToggle allowRawScriptsOnResilientPipelineFeatureToggle;

    public RunsAScriptStepCompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        BaseTagTesterFactory tagTesterFactory,
        AllowRawScriptsOnResilientPipelineFeatureToggle allowRawScriptsOnResilientPipelineFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.tagTesterFactory = tagTesterFactory;
        this.allowRawScriptsOnResilientPipelineFeatureToggle = allowRawScriptsOnResilientPipelineFeatureToggle;
    }

    /// <summary>
    /// Either of these variables evaluating true is enough to treat raw scripting as enabled.
    /// </summary>
    public static readonly IReadOnlyList<string> RawScriptVariables = [SpecialVariables.UseRawScript, SpecialVariables.UseNakedScript];

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(Core.Model.ServerTasks.ServerTask serverTask,
        CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        
        // The variable set is fetched only after a process has been found, so a task without a
        // process never loads it.
        var manifestVariableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
        if (manifestVariableSet == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return await DetermineCompatibility(process, manifestVariableSet, cancellationToken);
    }

    /// <summary>
    /// This is public, so it can be called with an already loaded process and variable set, without
    /// going through the data provider.
    /// </summary>
    public async Task<V2PipelineCompatibilityRuleResult> DetermineCompatibility(IProcess deploymentProcess, Core.Model.Variables.VariableSet manifestVariableSet, CancellationToken cancellationToken)
    {
        //if the process doesn't contain a script step, there are no incompatibilities
        if (!deploymentProcess.GetAllResolvedActions().Any(action => action.ActionType == SpecialVariables.Action.Script.ActionTypeName))
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // Each variable named in RawScriptVariables is evaluated as a flag against the full
        // manifest variable list using the tag tester factory. The name match is exact and
        // case-sensitive.
        if (manifestVariableSet.Variables.Any(z => RawScriptVariables.Contains(z.Name) && z.EvaluateFlag(manifestVariableSet.Variables, tagTesterFactory, true)))
        {
            // The toggle is consulted only once raw scripting has actually been detected alongside
            // a script step.
            if (await allowRawScriptsOnResilientPipelineFeatureToggle.IsEnabled(cancellationToken))
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound([RuleInformation.Create(EEPSFeatures.RawScripting, "Process has script steps and raw scripting is enabled")]);
            }
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound([IncompatibilityReason.Create(EEPSFeatures.RawScripting, "Process has script steps and raw scripting is enabled")]);
        }
        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    /// <summary>
    /// The reported rule name does not follow the class name, so anything keyed on
    /// "UnsupportedScriptStep" refers to this rule.
    /// </summary>
    public string RuleName() => "UnsupportedScriptStep";
}
