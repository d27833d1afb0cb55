/*
 * Gathers seventeen feature toggle objects into one immutable object, so execution code can take a
 * single dependency instead of each toggle separately. The constructor takes every toggle and
 * copies it into a matching get-only property. Nothing is evaluated, defaulted or validated here,
 * so whether a toggle is on is decided wherever the toggle object itself is queried.
 */
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Infrastructure.FeatureToggles;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

/// <summary>
/// No property has a setter, so a different set of toggles means building a new
/// ExecutionFeatureToggles.
/// </summary>
public class ExecutionFeatureToggles
{
    /// <summary>
    /// All parameters are required and positional. Adding a toggle takes a new parameter, an
    /// assignment and a property, and every caller that passes arguments by position must follow
    /// the new order.
    /// </summary>
    public ExecutionFeatureToggles(
        AllowDeprecatedAzureCloudServiceFeatureToggle allowDeprecatedAzureCloudServiceFeatureToggle,
        AzureCloudServiceDeprecationFeatureToggle azureCloudServiceDeprecationFeatureToggle,
        KubernetesAgentServiceAccountVariableFeatureToggle kubernetesAgentServiceAccountVariableFeatureToggle,
        TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutionsFeatureToggle,
        SkipPrecheckScriptIfPossibleFeatureToggle skipPrecheckScriptIfPossibleFeatureToggle,
        DeleteProcessExecutionAfterCompletionFeatureToggle deleteProcessExecutionAfterCompletionFeatureToggle,
        OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle,
        UseStagingDirectoriesForBashToolInstallationFeatureToggle
            useStagingDirectoriesForBashToolInstallationFeatureToggle,
        ResilientCloudTargetDiscoveryFeatureToggle resilientCloudTargetDiscoveryFeatureToggle,
        GuidanceExecutionsFeatureToggle guidanceExecutionsFeatureToggle,
        UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle,
        WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle,
        ArgoCDSyncFeatureToggle argoCDSyncFeatureToggle,
        PackageAcquisitionPlanFrozenMethodsFeatureToggle packageAcquisitionPlanFrozenMethodsFeatureToggle,
        UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle
            useNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle,
        StepwiseBackoffFeatureToggle stepwiseBackoffFeatureToggle,
        MultiArchClusterSupportFeatureToggle multiArchSupportFeatureToggle
    )
    {
        // Each assignment is a one-to-one copy with no null check, so a null toggle is stored as
        // is and only fails once a consumer uses it.
        AllowDeprecatedAzureCloudServiceFeatureToggle = allowDeprecatedAzureCloudServiceFeatureToggle;
        AzureCloudServiceDeprecationFeatureToggle = azureCloudServiceDeprecationFeatureToggle;
        KubernetesAgentServiceAccountVariableFeatureToggle = kubernetesAgentServiceAccountVariableFeatureToggle;
        TerminateUnresponsiveProcessExecutionsFeatureToggle = terminateUnresponsiveProcessExecutionsFeatureToggle;
        SkipPrecheckScriptIfPossibleFeatureToggle = skipPrecheckScriptIfPossibleFeatureToggle;
        DeleteProcessExecutionAfterCompletionFeatureToggle = deleteProcessExecutionAfterCompletionFeatureToggle;
        OctoDiffToolingFeatureToggle = octoDiffToolingFeatureToggle;
        UseStagingDirectoriesForBashToolInstallationFeatureToggle =
            useStagingDirectoriesForBashToolInstallationFeatureToggle;
        ResilientCloudTargetDiscoveryFeatureToggle = resilientCloudTargetDiscoveryFeatureToggle;
        GuidanceExecutionsFeatureToggle = guidanceExecutionsFeatureToggle;
        UseCommonOfflineDropFeatureToggle = useCommonOfflineDropFeatureToggle;
        WaitForArgoCDPullRequestsFeatureToggle = waitForArgoCDPullRequestsFeatureToggle;
        ArgoCDSyncFeatureToggle = argoCDSyncFeatureToggle;
        PackageAcquisitionPlanFrozenMethodsFeatureToggle = packageAcquisitionPlanFrozenMethodsFeatureToggle;
        UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle =
            useNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle;
        StepwiseBackoffFeatureToggle = stepwiseBackoffFeatureToggle;
        // The parameter is named multiArchSupportFeatureToggle while the property is
        // MultiArchClusterSupportFeatureToggle, so callers using named arguments must use the
        // shorter parameter name.
        MultiArchClusterSupportFeatureToggle = multiArchSupportFeatureToggle;
    }

    public AllowDeprecatedAzureCloudServiceFeatureToggle AllowDeprecatedAzureCloudServiceFeatureToggle { get; }
    public AzureCloudServiceDeprecationFeatureToggle AzureCloudServiceDeprecationFeatureToggle { get; }
    public KubernetesAgentServiceAccountVariableFeatureToggle KubernetesAgentServiceAccountVariableFeatureToggle { get; }
    public TerminateUnresponsiveProcessExecutionsFeatureToggle TerminateUnresponsiveProcessExecutionsFeatureToggle { get; }
    public SkipPrecheckScriptIfPossibleFeatureToggle SkipPrecheckScriptIfPossibleFeatureToggle { get; }
    public DeleteProcessExecutionAfterCompletionFeatureToggle DeleteProcessExecutionAfterCompletionFeatureToggle { get; }
    public OctoDiffToolingFeatureToggle OctoDiffToolingFeatureToggle { get; }
    public UseStagingDirectoriesForBashToolInstallationFeatureToggle UseStagingDirectoriesForBashToolInstallationFeatureToggle { get; }
    public ResilientCloudTargetDiscoveryFeatureToggle ResilientCloudTargetDiscoveryFeatureToggle { get; }
    public GuidanceExecutionsFeatureToggle GuidanceExecutionsFeatureToggle { get; }
    public UseCommonOfflineDropFeatureToggle UseCommonOfflineDropFeatureToggle { get; }
    public WaitForArgoCDPullRequestsFeatureToggle WaitForArgoCDPullRequestsFeatureToggle { get; }
    public ArgoCDSyncFeatureToggle ArgoCDSyncFeatureToggle { get; }
    public PackageAcquisitionPlanFrozenMethodsFeatureToggle PackageAcquisitionPlanFrozenMethodsFeatureToggle { get; }
    public UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle UseNoOpCommandWhenSkippingInDeployPackageStepFeatureToggle { get; }
    public StepwiseBackoffFeatureToggle StepwiseBackoffFeatureToggle { get; }
    public MultiArchClusterSupportFeatureToggle MultiArchClusterSupportFeatureToggle { get; }
}
