/*
 * Decides whether a deployment's manifest variables show cloud target discovery, and whether that
 * blocks the V2 pipeline. The instance method loads the manifest variable set through the data
 * provider. It then hands that set, with the injected feature toggle, to the static overload,
 * which holds all the logic and can also be called directly with a manifest. When any listed
 * variable name is present, the toggle picks the outcome: enabled gives information only, disabled
 * gives an incompatibility, and both carry the matched names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class CloudTargetDiscoveryInUseV2PipelineCompatibilityRule(
    ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
    ResilientCloudTargetDiscoveryFeatureToggle resilientCloudTargetDiscoveryFeatureToggle)
    : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Names are matched exactly against the manifest's keys, and presence alone counts, whatever
    /// the value or scope.
    /// </summary>
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule =
    [
        "Octopus.Aws.Regions",
        "Octopus.Aws.Account",
        "Octopus.Aws.AssumedRole.Arn",
        "Octopus.Aws.AssumedRole.SessionName",
        "Octopus.Aws.AssumedRole.SessionDuration",
        "Octopus.Aws.AssumedRole.ExternalId",
        "Octopus.Azure.Account",
        "Octopus.TargetDiscovery.Context",
        "Octopus.Aws.WorkerPool"
    ];

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var variableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);

        // With no manifest there is nothing to inspect, so the task is treated as compatible.
        if (variableSet == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return await DetectIncompatibilitiesWithV2Pipeline(variableSet, resilientCloudTargetDiscoveryFeatureToggle, cancellationToken);
    }

    public static async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(
        VariableSet manifest,
        ResilientCloudTargetDiscoveryFeatureToggle resilientCloudTargetDiscoveryFeatureToggle,
        CancellationToken cancellationToken)
    {
        var variablesInManifest = manifest.AllVariablesRegardlessOfScope();
        // The result keeps this list's order, not the manifest's; e.g. a manifest holding
        // Octopus.Azure.Account and Octopus.Aws.Regions yields [Octopus.Aws.Regions,
        // Octopus.Azure.Account].
        var ctvKeysInUse = VariablesCheckedByThisRule.Where(v => variablesInManifest.ContainsKey(v))
            .ToList();

        if (ctvKeysInUse.Any())
        {
            // The toggle is queried only once some variable has matched, and the same message and
            // names are reported either way.
            var result = await resilientCloudTargetDiscoveryFeatureToggle.IsEnabled(cancellationToken)
                ? V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(RuleInformation.Create(EEPSFeatures.CloudTargetDiscovery, "Cloud target discovery in use detected by: {CloudTargetVariablesInUse}", ctvKeysInUse))!
                : V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create(EEPSFeatures.CloudTargetDiscovery, "Cloud target discovery in use detected by: {CloudTargetVariablesInUse}", ctvKeysInUse))!;
            return result;
        }

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    public string RuleName() => "CloudTargetDiscovery";
}
