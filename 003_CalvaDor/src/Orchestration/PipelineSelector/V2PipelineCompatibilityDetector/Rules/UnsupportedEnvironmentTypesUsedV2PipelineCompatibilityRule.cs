/*
 * Classifies the task's deployment environment by type to decide whether the v2 pipeline can run
 * it. A missing environment or a static one is compatible straight away. Any type other than
 * static or ephemeral is always an incompatibility. Only the ephemeral case consults the toggle.
 * With the toggle on, the result is compatible and records that an ephemeral environment is in
 * use. With it off, the result is the same incompatibility reason that unknown types get. The
 * provider is called once per evaluation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules;

public class UnsupportedEnvironmentTypesUsedV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    public static readonly IReadOnlyCollection<string> VariablesCheckedByThisRule =
    [
        SpecialVariables.Environment.ParentEnvironmentId
    ];

    readonly ICompatibilityDetectorServerTaskDataProvider provider;
    readonly EnableEepsSelectionForEphemeralEnvironmentsFeatureToggle enableEepsSelectionForEphemeralEnvironments;

    public UnsupportedEnvironmentTypesUsedV2PipelineCompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider provider,
        EnableEepsSelectionForEphemeralEnvironmentsFeatureToggle enableEepsSelectionForEphemeralEnvironments)
    {
        this.provider = provider;
        this.enableEepsSelectionForEphemeralEnvironments = enableEepsSelectionForEphemeralEnvironments;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var environment = await provider.GetEnvironment(serverTask, cancellationToken);
        // Null is treated like static, so a task without an environment never blocks the v2
        // pipeline.
        if (environment is null || environment.Type == DeploymentEnvironmentType.Static)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        // Reached for any type besides static and ephemeral. The type value is passed as the
        // structured argument for the message template placeholder.
        if (environment.Type != DeploymentEnvironmentType.Ephemeral)
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                IncompatibilityReason.Create<DeploymentEnvironmentType>(
                    EEPSFeatures.EphemeralEnvironments,
                    "Unsupported deployment environment type {DeploymentEnvironmentType}", environment.Type));

        var ephemeralEnvsAreEnabled = await enableEepsSelectionForEphemeralEnvironments.IsEnabled(cancellationToken);
        return ephemeralEnvsAreEnabled
            ? V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(RuleInformation.Create(EEPSFeatures.EphemeralEnvironments, "Using ephemeral environment type"))
            : V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                IncompatibilityReason.Create<DeploymentEnvironmentType>(
                    EEPSFeatures.EphemeralEnvironments,
                    "Unsupported deployment environment type {DeploymentEnvironmentType}", environment.Type));
    }

    public string RuleName() => "UnsupportedEnvironmentTypesUsed";
}
