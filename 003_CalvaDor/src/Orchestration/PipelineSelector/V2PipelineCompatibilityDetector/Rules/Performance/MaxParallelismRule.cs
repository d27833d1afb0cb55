/*
 * Compatibility rule that checks a server task's manifest variables for either max parallelism
 * special variable and records its highest integer value. Any value found is recorded as feature
 * information. The result never lists an incompatibility, so the rule records usage without
 * affecting compatibility.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;

public class MaxParallelismRule : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Public list of the two variable names this rule inspects, matching the two lookups in
    /// CaptureMaxParallelismInformation.
    /// </summary>
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule =
        new[] { SpecialVariables.Acquire.MaxParallelism, SpecialVariables.Action.MaxParallelism };

    private readonly
        ICompatibilityDetectorServerTaskDataProvider
        compatibilityDetectorServerTaskDataProvider;

    private readonly BaseTagTesterFactory tagTesterFactory;

    public MaxParallelismRule(
        ICompatibilityDetectorServerTaskDataProvider
            compatibilityDetectorServerTaskDataProvider,
        BaseTagTesterFactory tagTesterFactory)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.tagTesterFactory = tagTesterFactory;
    }

    /// <summary>
    /// A task without a manifest variable set yields an empty result, the same as one where neither
    /// variable is set.
    /// </summary>
    public async Task<V2PipelineCompatibilityRuleResult>
        DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var variables = await compatibilityDetectorServerTaskDataProvider
            .GetManifestVariableSet(serverTask, cancellationToken);

        return variables is not null
            ? CaptureMaxParallelismInformation(variables, tagTesterFactory)
            : V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    /// <summary>
    /// Static, so the capture can run against any variable set without the data provider.
    /// </summary>
    public static V2PipelineCompatibilityRuleResult CaptureMaxParallelismInformation(VariableSet variables,
        BaseTagTesterFactory tagTesterFactory)
    {
        // Both lookups run over this scope-independent list, so each reported value is one number
        // for the task as a whole.
        var deploymentVariables = variables.AllVariablesRegardlessOfScope();
        var featuresUsed = new List<RuleInformation>();

        var packageAcquireMaxParallelism = deploymentVariables.HighestIntValue(
            SpecialVariables.Acquire.MaxParallelism,
            variables.Variables,
            tagTesterFactory, 0);

        // A null result means there is nothing to report for this variable, so no feature entry is
        // added.
        if (packageAcquireMaxParallelism is not null)
        {
            // The template's placeholders take the variable name and the highest value; a value of
            // 4 reads as set with a max value of 4.
            featuresUsed.Add(RuleInformation.Create(
                EEPSFeatures.PackageAcquireMaxParallelism,
                "Variable {AcquireMaxParallelism} is set with a max value of {MaxValueSetForTask}",
                SpecialVariables.Acquire.MaxParallelism,
                packageAcquireMaxParallelism.Value));
        }

        var actionMaxParallelism = deploymentVariables.HighestIntValue(
            SpecialVariables.Action.MaxParallelism,
            variables.Variables,
            tagTesterFactory, 0);

        if (actionMaxParallelism is not null)
        {
            featuresUsed.Add(RuleInformation.Create(
                EEPSFeatures.ActionMaxParallelism,
                "Variable {ActionMaxParallelism} is set with a max value of {MaxValueSetForTask}",
                SpecialVariables.Action.MaxParallelism,
                actionMaxParallelism.Value));
        }

        // Returned even when features were found, because the rule only records usage.
        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(featuresUsed);
    }

    public string RuleName() => "MaxParallelism";
}
