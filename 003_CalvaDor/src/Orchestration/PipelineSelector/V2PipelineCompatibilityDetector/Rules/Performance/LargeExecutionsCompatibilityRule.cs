/*
 * Decides whether a server task is too large to run on the V2 pipeline by checking its manifest
 * variables, and records how big its deployment process is. The entry method fetches the manifest
 * variable set and reads two feature toggles. It then runs a variable count check and a total size
 * check, gathers step and action counts, and passes the three results to Merge to form this rule's
 * single result. Only the count and size checks can report an incompatibility; the process check
 * adds information only. When a toggle is enabled, its matching check passes with information
 * instead of failing.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;

public class LargeExecutionsCompatibilityRule : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Limit on the summed character length of all manifest variable values; a total equal to it
    /// still passes.
    /// </summary>
    private static readonly int VariableSizeThreshold = 500000;
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    private readonly EepsAllowManifestsWithManyVariablesFeatureToggle eepsAllowManifestsWithManyVariablesFeatureToggle;
    private readonly EepsAllowManifestsWithLargeVariableSizeFeatureToggle eepsAllowManifestsWithLargeVariableSizeFeatureToggle;

    public LargeExecutionsCompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        EepsAllowManifestsWithManyVariablesFeatureToggle eepsAllowManifestsWithManyVariablesFeatureToggle,
        EepsAllowManifestsWithLargeVariableSizeFeatureToggle eepsAllowManifestsWithLargeVariableSizeFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.eepsAllowManifestsWithManyVariablesFeatureToggle = eepsAllowManifestsWithManyVariablesFeatureToggle;
        this.eepsAllowManifestsWithLargeVariableSizeFeatureToggle = eepsAllowManifestsWithLargeVariableSizeFeatureToggle;
    }

    public string RuleName()
    {
        return "LargeManifestOrPlan";
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(
        ServerTask serverTask, CancellationToken cancellationToken)
    {
        // The variable set may be null; both checks below then return no incompatibilities and add
        // no information.
        var variableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);

        // Both toggle states are read before either check runs, and each check receives only its
        // own flag.
        var allowManyVariables = await eepsAllowManifestsWithManyVariablesFeatureToggle.IsEnabled(cancellationToken);
        var allowLargeSize = await eepsAllowManifestsWithLargeVariableSizeFeatureToggle.IsEnabled(cancellationToken);
        var variableCountResult = CheckForHighVariableCount(variableSet, allowManyVariables);
        var variableSizeResult = CheckVariablesSize(variableSet, allowLargeSize);
        // The process lookup is awaited only after the two synchronous variable checks have
        // produced their results.
        var processInformationResult = await GetStepActionCountInformation(serverTask, cancellationToken);
        // The three partial results go to Merge together, which builds the one result this rule
        // returns.
        return V2PipelineCompatibilityRuleResult.Merge(variableCountResult, variableSizeResult, processInformationResult);
    }

    V2PipelineCompatibilityRuleResult CheckForHighVariableCount(VariableSet variableSet, bool allowManyVariables)
    {
        if (variableSet == null)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        var manifestVariableCount = variableSet.Variables.Count;

        // The comparison is strict, so 2000 variables pass and 2001 fail unless many variables are
        // allowed.
        const int varibleCountThreshold = 2000;
        if (manifestVariableCount > varibleCountThreshold)
        {
            // With the toggle on, an over-threshold count is still recorded as information with
            // its threshold, but it does not block V2.
            if (allowManyVariables)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
                   RuleInformation.Create(
                       EEPSSafetyNets.SafetyNetsHighVariableCount,
                       "Found ({VariableCount}) manifest variables ({ThresholdValue})",
                       manifestVariableCount, varibleCountThreshold));
            }
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create(
                EEPSSafetyNets.SafetyNetsHighVariableCount,
                "Number of manifest variables ({VariableCount}) is greater than the threshold ({ThresholdValue})",
                manifestVariableCount, varibleCountThreshold));
        }

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(RuleInformation.Create(
            EEPSSafetyNets.SafetyNetsHighVariableCount,
            "Found ({VariableCount}) manifest variables ({ThresholdValue})",
            manifestVariableCount, varibleCountThreshold));
    }

    V2PipelineCompatibilityRuleResult CheckVariablesSize(VariableSet variableSet, bool allowLargeSize)
    {
        if (variableSet == null)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        // Adds up value lengths in characters, counting null values as zero, so values of lengths
        // 10, null and 5 total 15.
        var totalManifestVariableSize = variableSet.Variables.Sum(x => x.Value?.Length ?? 0);
        // The toggle is tested first, so any size passes when large sizes are allowed; otherwise a
        // total of exactly 500000 still passes.
        if (allowLargeSize || totalManifestVariableSize <= VariableSizeThreshold)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(RuleInformation.Create(
                EEPSSafetyNets.SafetyNetsHighVariableCount,
                "Found ({TotalSize}) characters total manifest variable size",
                totalManifestVariableSize));
        }

        return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create(
            EEPSSafetyNets.SafetyNetsHighVariableCount,
            "Total manifest variable size ({TotalSize} characters) is greater than the threshold ({ThresholdValue} characters)",
            totalManifestVariableSize, VariableSizeThreshold));
    }

    async Task<V2PipelineCompatibilityRuleResult> GetStepActionCountInformation(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // A missing process yields no incompatibilities and no step or action information.
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // Steps, enabled actions and all actions are counted from the resolved process and
        // reported separately.
        var stepCount = process.GetResolvedSteps().Count;
        var enabledActionCount = process.GetAllResolvedEnabledActions().Count();
        var actionCount = process.GetAllResolvedActions().Count();

        // These counts never make the task incompatible; they are attached as information only.
        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
            RuleInformation.Create(
                EEPSSafetyNets.SafetyNetsPerformance,
                "Number of steps ({StepCount})",
                stepCount),
            RuleInformation.Create(
                EEPSSafetyNets.SafetyNetsPerformance,
                "Number of enabled actions ({EnabledActionCount})",
                enabledActionCount),
            RuleInformation.Create(
                EEPSSafetyNets.SafetyNetsPerformance,
                "Total number of actions ({ActionCount})",
                actionCount));
    }
}
