/*
 * Blocks the V2 pipeline when guided failure is on for a task, unless a feature toggle allows it
 * on the resilient pipeline.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class GuidedFailureV2CompatibilityRule : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// This lists the variable name the rule concerns, but the check itself reads the guided
    /// failure value from the provider, not from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = new[]
    {
        SpecialVariables.UseGuidedFailure
    };

    readonly ICompatibilityDetectorServerTaskDataProvider provider;
    readonly AllowGuidedFailureOnResilientPipelineFeatureToggle allowGuidedFailureOnResilientPipelineFeatureToggle;

    public GuidedFailureV2CompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider provider,
        AllowGuidedFailureOnResilientPipelineFeatureToggle allowGuidedFailureOnResilientPipelineFeatureToggle)
    {
        this.provider = provider;
        this.allowGuidedFailureOnResilientPipelineFeatureToggle = allowGuidedFailureOnResilientPipelineFeatureToggle;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var guidedFailureEnabled = await provider.GetGuidedFailure(serverTask, cancellationToken);

        // A missing value is treated like false, so only an explicit true goes on to the toggle
        // check.
        if (!guidedFailureEnabled.HasValue || !guidedFailureEnabled.Value)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        // The toggle is consulted only when guided failure is on; e.g. true with the toggle off
        // gives an incompatibility, and true with it on gives no result.
        if (!await allowGuidedFailureOnResilientPipelineFeatureToggle.IsEnabled(cancellationToken))
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create(EEPSFeatures.GuidedFailure, "UseGuidedFailure is enabled"));

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    public string RuleName() => "GuidedFailure";
}
