/*
 * Checks every resolved action in the task's process against an allow-list of step types and
 * reports the distinct, sorted action types that are not on it. The data provider supplies the
 * process, and a feature toggle decides on each call whether the transfer-package type joins the
 * list. When a process exists, the result carries a rule-information entry listing every action
 * type in use, whether or not anything is unsupported. When no process is found, an empty
 * no-incompatibility result is returned with no information attached.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

/// <summary>
/// Checks that all the steps in the process are one of the supported step types.
/// </summary>
public class OnlyContainsSupportedStepTypesV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    private readonly AllowRawScriptsOnResilientPipelineFeatureToggle allowRawScriptsOnResilientPipelineFeatureToggle;

    public OnlyContainsSupportedStepTypesV2PipelineCompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        AllowRawScriptsOnResilientPipelineFeatureToggle allowRawScriptsOnResilientPipelineFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.allowRawScriptsOnResilientPipelineFeatureToggle = allowRawScriptsOnResilientPipelineFeatureToggle;
    }

    /// <summary>
    /// This is the base allow-list that GetSupportedStepTypes returns unchanged when the toggle is
    /// off. Matching uses Enumerable.Contains with the default string comparer, so an entry must
    /// equal the action type exactly, including case. The order of entries does not affect results,
    /// because the reported types are sorted afterwards.
    /// </summary>
    public static string[] SupportedStepTypes =
    [
        // Atomic Steps
        SpecialVariables.Action.Script.ActionTypeName,
        SpecialVariables.Action.Docker.ActionTypeNameForRun,
        SpecialVariables.Action.Docker.ActionTypeNameForStop,
        SpecialVariables.Action.Docker.ActionTypeNameForNetwork,
        SpecialVariables.Action.JavaArchive.DeployActionTypeName,
        SpecialVariables.Action.JavaKeystore.CertificateActionTypeName,
        SpecialVariables.Action.Tomcat.DeployActionTypeName,
        SpecialVariables.Action.Tomcat.StateActionTypeName,
        SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName,
        SpecialVariables.Action.WildFly.DeployActionTypeName,
        SpecialVariables.Action.WildFly.StateActionTypeName,
        SpecialVariables.Action.WildFly.CertificateActionTypeName,
        SpecialVariables.Action.Certificate.ActionTypeName,
        SpecialVariables.Action.Iis.ActionTypeName,
        SpecialVariables.Action.WindowsService.ActionTypeName,
        SpecialVariables.Action.Nginx.ActionTypeName,
        SpecialVariables.Action.Vhd.ActionTypeName,
        
        // Cloud Steps
        "Octopus.AzureWebApp",
        "Octopus.AzurePowerShell",
        "Octopus.AzureAppService",
        "Octopus.AzureResourceGroup",
        "Octopus.AzureServiceFabricApp",
        "Octopus.AzureServiceFabricPowerShell",
        "Octopus.AwsRunScript",
        "Octopus.AwsUploadS3",
        "Octopus.AwsRunCloudFormation",
        "Octopus.AwsApplyCloudFormationChangeSet",
        "Octopus.AwsDeleteCloudFormation",

        // Miscellaneous Steps
        SpecialVariables.Action.DeployRelease.ActionTypeName,
        SpecialVariables.Action.HealthCheck.ActionTypeName,
        SpecialVariables.Action.Email.ActionTypeName,
        SpecialVariables.Action.Package.ActionTypeName,
        "Octopus.JiraIntegration.ServiceDeskAction",
        "Octopus.GoogleCloudScripting",
        
        // Other Steps
        "Octopus.TerraformApply",
        "Octopus.TerraformDestroy",
        "Octopus.TerraformPlan",
        "Octopus.TerraformPlanDestroy",
        
        // Kubernetes Steps
        "Octopus.KubernetesRunScript",
        "Octopus.KubernetesDeployConfigMap",
        "Octopus.KubernetesDeployContainers",
        "Octopus.KubernetesDeployIngress",
        "Octopus.KubernetesDeployRawYaml",
        "Octopus.KubernetesDeploySecret",
        "Octopus.KubernetesDeployService",
        "Octopus.Kubernetes.Kustomize",
        "Octopus.HelmChartUpgrade",

        SpecialVariables.Action.Manual.ActionTypeName,
        
        // ArgoCD Steps
        Core.Features.Kubernetes.ArgoCD.ArgoCDActionNames.UpdateArgoCDApplicationImageTags,
        Core.Features.Kubernetes.ArgoCD.ArgoCDActionNames.UpdateArgoCDApplicationManifests
    ];
    
    public string RuleName() => "OnlyContainsSupportedStepTypes";

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(Core.Model.ServerTasks.ServerTask serverTask,
        CancellationToken cancellationToken)
    {
        // If there is no process, nothing can be checked, so the rule passes and omits the in-use
        // step-type information.
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // The toggle is read on every detection, so a change to it applies from the next call
        // without rebuilding the rule.
        var supportedStepTypes = await GetSupportedStepTypes(cancellationToken);
        // For example, action types Custom.B, Custom.A, Custom.B and a supported script type
        // become ["Custom.A", "Custom.B"]. Unsupported actions are filtered out, duplicates
        // collapse, and the remaining types are sorted.
        var unsupportedActionTypesUsedInProcess = process.GetAllResolvedActions()
            .Where(z => !supportedStepTypes.Contains(z.ActionType))
            .Select(z => z.ActionType)
            .Distinct()
            .Order()
            .ToArray();
        // This is a lazy projection of each unsupported type onto its feature metadata. It only
        // runs when the incompatibility reason consumes it.
        var unsupportedMetadata = unsupportedActionTypesUsedInProcess.Select(EEPSFeatures.StepTypes);

        // This is built before the branch so that both the failing and the passing result report
        // every step type in use.
        var processStepTypesInUseInformation = ActionTypesInUseInformation(process.GetAllResolvedActions());
        
        // A single unsupported type is enough to fail the rule.
        if (unsupportedActionTypesUsedInProcess.Length != 0)
        {
            // The {ActionTypes} placeholder is filled with the sorted array of unsupported types,
            // and the in-use information travels alongside the reason.
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                [processStepTypesInUseInformation],
                [
                    IncompatibilityReason.Create(unsupportedMetadata,
                        "Not all steps types are supported by the v2 pipeline. Unsupported action types: {ActionTypes}",
                        unsupportedActionTypesUsedInProcess)
                ]);
        }

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound([processStepTypesInUseInformation]);
    }

    /// <summary>
    /// When the toggle is off, this returns the shared static array itself. When it is on, Union
    /// returns a new array with the transfer-package type appended at the end, unless it is already
    /// present.
    /// </summary>
    public async Task<string[]> GetSupportedStepTypes(CancellationToken cancellationToken)
    {
        if (await allowRawScriptsOnResilientPipelineFeatureToggle.IsEnabled(cancellationToken))
        {
            return SupportedStepTypes.Union([SpecialVariables.Action.Package.TransferPackageActionTypeName]).ToArray();
        }

        return SupportedStepTypes;
    }

    /// <summary>
    /// This lists all distinct action types in the process, supported or not, sorted and each
    /// mapped to step-type feature metadata, so callers can see the full mix of steps.
    /// </summary>
    RuleInformation ActionTypesInUseInformation(IEnumerable<DeploymentAction> processAllActions)
    {
        var distinctStepTypesUsedInProcess = processAllActions
            .Select(z => z.ActionType)
            .Distinct()
            .Order()
            .ToArray();

        return RuleInformation.Create(distinctStepTypesUsedInProcess.Select(EEPSFeatures.StepTypes), "Step types (action types) in use {ActionTypesInUse}",
            distinctStepTypesUsedInProcess);
    }
}
