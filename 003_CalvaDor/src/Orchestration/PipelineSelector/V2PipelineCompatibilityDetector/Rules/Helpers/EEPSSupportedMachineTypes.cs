/*
 * Reports which machine types the V2 pipeline cannot handle, with one check for workers and one
 * for deployment targets. Each check gets the unsupported type names from
 * V2PipelineSupportedMachineTypes and hands them, with a label and a name-to-feature lookup, to a
 * shared helper that returns one reason or none. The target check is async and its lookup depends
 * on three feature toggles; the worker check is synchronous and wraps its result in a rule result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public class EEPSSupportedMachineTypes
{
    public static V2PipelineCompatibilityRuleResult CheckWorkerCompatibilityWithV2(IReadOnlyList<Worker> workers)
    {
        var unsupportedWorkerTypes = V2PipelineSupportedMachineTypes.GetUnsupportedWorkerTypes(workers);
        return V2PipelineCompatibilityRuleResult.From(
            CheckCompatibility("Worker", EEPSFeatures.MachineWorkerTypes, unsupportedWorkerTypes));
    }

    public static async Task<IEnumerable<IncompatibilityReason>> CheckTargetCompatibilityWithV2(
        IReadOnlyList<DeploymentTarget> targets,
        AllowOfflineDropOnResilientPipelineFeatureToggle allowOfflineDropOnResilientPipelineFeatureToggle,
        AllowSshOnResilientPipelineFeatureToggle allowSshOnResilientPipelineFeatureToggle,
        UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle,
        CancellationToken cancellationToken)
    {
        var unsupportedTargetTypes = await V2PipelineSupportedMachineTypes.GetUnsupportedTargetTypes(
            targets,
            allowOfflineDropOnResilientPipelineFeatureToggle,
            allowSshOnResilientPipelineFeatureToggle,
            useCommonOfflineDropFeatureToggle,
            cancellationToken);
        // Unlike the worker check, the reasons come back as a bare sequence instead of a rule
        // result.
        return CheckCompatibility("DeploymentTarget", EEPSFeatures.MachineTargetTypes, unsupportedTargetTypes);
    }

    static IEnumerable<IncompatibilityReason> CheckCompatibility(
        string targetOrWorkerName,
        Func<string, EEPSFeature> featureFunc,
        string[] unsupportedMachines)
    {
        // Each unsupported type name maps to one feature; an empty array gives no features and
        // falls through to the empty result.
        var features = unsupportedMachines.Select(featureFunc).ToArray();
        if (unsupportedMachines.Length != 0)
        {
            // All unsupported types share a single reason, so two unsupported types give one
            // reason with two features and both names, not two reasons.
            return
            [
                IncompatibilityReason.Create(features,
                    "Process may use {MachineOrWorker} which are incompatible with the V2 Pipeline, the incompatible machine types are {MachineTypes}",
                    new object[] { targetOrWorkerName, unsupportedMachines })
            ];
        }

        return Array.Empty<IncompatibilityReason>();
    }
}
