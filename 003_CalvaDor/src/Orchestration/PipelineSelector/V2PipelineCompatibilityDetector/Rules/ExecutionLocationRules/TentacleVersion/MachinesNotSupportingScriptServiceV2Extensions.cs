/*
 * Finds machines whose Tentacle may not support ScriptServiceV2 and turns each one into a
 * safety-net note. Only active and passive Tentacle machines are considered. A machine with no
 * recorded health version yields an unknown-version note, and one older than 7.0.1 yields an
 * incompatibility note. All unknown-version notes come before the version notes. The worker and
 * target rules both call this, passing a label that fills the message's machine type.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules.TentacleVersion;

public static class MachinesNotSupportingScriptServiceV2Extensions
{
    public const string NotCompatibleWithScriptServiceV2MessageTemplate =
        "Execution may use a {MachineType} which is not compatible with ScriptServiceV2: ID: {Id}, Type: {DeploymentTargetType}, Version: {Version}";

    public const string UnknownVersionMessageTemplate =
        "Execution may use a {MachineType} with an unknown version. ID: {Id}, Type: {DeploymentTargetType}";

    public static IEnumerable<RuleInformation> SelectInformationWhereMachineMayNotSupportScriptServiceV2(IEnumerable<Machine> machines, string machineType)
    {
        // Machines of any other deployment target type are ignored, whatever their version.
        string[] tentacleTargetTypesIdsWhichMayBePreVersion7Tentacles = ["TentacleActive", "TentaclePassive"];

        // A null Health gives a null version, so that machine gets an unknown-version note.
        var tentaclesWithAVersion =
            machines
                .Where(m => tentacleTargetTypesIdsWhichMayBePreVersion7Tentacles.Contains(m.DeploymentTargetType))
                .Select(m => (m.Id, m.DeploymentTargetType, m.Health?.Version))
                .ToList();

        var machinesWithUnknownVersion = tentaclesWithAVersion
            .Where(m => m.Version is null)
            .ToList();

        // The comparison runs only on present versions, so no machine lands in both lists.
        var machinesWithVersionThatDoesNotSupportScriptServiceV2 =
            tentaclesWithAVersion
                .Where(m => m.Version is not null && !TentacleSupportsIdempotentScriptServices(m.Version))
                .ToList();

        foreach (var machine in machinesWithUnknownVersion)
        {
            yield return RuleInformation.Create(EEPSSafetyNets.SafetyNetsTentacleScriptServiceV1,
                UnknownVersionMessageTemplate,
                machineType, machine.Id, machine.DeploymentTargetType);
        }

        foreach (var machine in machinesWithVersionThatDoesNotSupportScriptServiceV2)
        {
            yield return RuleInformation.Create(EEPSSafetyNets.SafetyNetsTentacleScriptServiceV1,
                NotCompatibleWithScriptServiceV2MessageTemplate,
                machineType, machine.Id, machine.DeploymentTargetType, machine.Version);
        }
    }

    private static bool TentacleSupportsIdempotentScriptServices(IVersion tentacleVersion)
    {
        // Worked example: 7.0.0 compares below 7.0.1 and is reported, while 7.0.1 and 7.1.0 pass.
        var tentacleVersionThatImplementsIdempotentScriptServices = new SemanticVersion("7.0.1");

        return tentacleVersion.CompareTo(tentacleVersionThatImplementsIdempotentScriptServices) >= 0;
    }
}
