/*
 * Flags processes whose enabled actions include step types listed as possibly adding many output
 * variables to the manifest. Only the S3 upload type is listed, and it counts only when its target
 * mode is anything other than the whole package. When the toggle is enabled, the check is skipped
 * before the process is even loaded. Otherwise GetActionInfoForProcess builds one record per
 * distinct action type and flag pair. DetectIncompatibilities keeps the flagged records and
 * intersects their types with the list.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

/// <summary>
/// Checks if the project contains steps that may produce many variables, which can overload the deployment/runbook manifest.
/// See <cref="EepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle"/> for more info.
/// </summary>
public class RunsStepsThatMayOverloadTheManifestV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    readonly EepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle eepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle;
    readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;

    public RunsStepsThatMayOverloadTheManifestV2PipelineCompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        EepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle eepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.eepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle = eepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(Core.Model.ServerTasks.ServerTask serverTask,
        CancellationToken cancellationToken)
    {
        // Checking the toggle first avoids fetching the process at all when the rule is switched
        // off.
        if (await eepsAllowUploadS3StepInRunStepsThatMayOverloadTheManifestFeatureToggle.IsEnabled(cancellationToken))
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return DetectIncompatibilities(process, cancellationToken);
    }

    /// <summary>
    /// This is static and works on a given process, so it can be used without the data provider or
    /// the toggle.
    /// </summary>
    public static V2PipelineCompatibilityRuleResult DetectIncompatibilities(IProcess process,
        CancellationToken cancellationToken)
    {
        var processStepTypesThatMayOverloadManifest = GetActionInfoForProcess(process);
        // Non-S3 actions are always marked as may-overload, so the intersection with the list is
        // what filters them out. For example, script, S3 in "EntirePackage" mode and S3 in another
        // mode give the records (script, true), (S3, false) and (S3, true). Their types are
        // {script, S3}, and the intersection leaves {S3}.
        var incompatibleStepTypesUsedInProcess = processStepTypesThatMayOverloadManifest.Where(i => i.MayOverloadManifest)
            .Select(i => i.ActionType)
            .ToHashSet()
            .Intersect(StepsThatMayAddLotsOfVariablesToTheManifest)
            .ToHashSet();

        // With no matching types the rule passes, and no information is attached.
        if (incompatibleStepTypesUsedInProcess.Count == 0)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // The metadata is materialised into an array, one step-type entry per incompatible type.
        var metadata = incompatibleStepTypesUsedInProcess.Select(EEPSFeatures.StepTypes).ToArray();

        return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
            [
                IncompatibilityReason.Create(metadata,
                    "Process uses steps that may overload the manifest with output variables: {StepTypes}",
                    incompatibleStepTypesUsedInProcess)
            ]);
    }

    public string RuleName() => "RunsStepsThatMayOverloadTheManifest";

    /// <summary>
    /// This must stay in step with the hard-coded S3 check in GetActionInfoForProcess. A type added
    /// only here would be flagged for every action of that type, because its records default to
    /// may-overload.
    /// </summary>
    static readonly string[] StepsThatMayAddLotsOfVariablesToTheManifest =
    [
        "Octopus.AwsUploadS3"
    ];

    /// <summary>
    /// Only enabled actions are considered here, unlike the other step-type rules, which use all
    /// resolved actions.
    /// </summary>
    static HashSet<ActionInfo> GetActionInfoForProcess(IProcess process)
    {
        var actionInfo = new HashSet<ActionInfo>();
        foreach (var deploymentAction in process.GetAllResolvedEnabledActions())
        {
            // Only the S3 upload type gets a property-based decision; every other action type is
            // marked as may-overload.
            var current = deploymentAction.ActionType == "Octopus.AwsUploadS3"
                ? GetAwsS3ActionInfo(deploymentAction.Properties)
                : new ActionInfo(deploymentAction.ActionType, MayOverloadManifest: true);
            actionInfo.Add(current);
        }

        return actionInfo;
    }

    /// <summary>
    /// A missing TargetMode property, or any value other than exactly "EntirePackage", leaves the
    /// action flagged as possibly overloading the manifest.
    /// </summary>
    static ActionInfo GetAwsS3ActionInfo(PropertiesDictionary properties)
    {
        var mayOverloadManifest = true;
        if (properties.TryGetValue("Octopus.Action.Aws.S3.TargetMode", out var propertyValue) &&
            propertyValue.Value == "EntirePackage")
        {
            mayOverloadManifest = false;
        }
        return new ActionInfo("Octopus.AwsUploadS3", mayOverloadManifest);
    }

    /// <summary>
    /// As a positional record it has value equality, so the HashSet collapses repeated action type
    /// and flag pairs into one entry.
    /// </summary>
    record ActionInfo(string ActionType, bool MayOverloadManifest);
}
