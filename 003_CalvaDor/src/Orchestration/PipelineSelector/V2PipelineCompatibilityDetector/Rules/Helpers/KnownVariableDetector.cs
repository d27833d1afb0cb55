/*
 * Decides whether a variable name counts as known for a V2 pipeline compatibility check. A
 * case-insensitive set of names is built once in a constructor, either from a fixed list plus
 * every special variable name and alias the collector returns, or from a set the caller supplies;
 * a fixed list of prefixes is built alongside it. IsKnownVariable tries up to three forms of a
 * name and stops at the first one that IsKnownVariableInner accepts. Each form is checked by exact
 * lookup, then by rewriting an action-keyed name to its non-keyed form using the step's action
 * names, then by prefix.
 */
using System.Collections.Immutable;
using Octopus.Core.Model.Projects;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public class KnownVariableDetector : IKnownVariableDetector
{
    /// <summary>
    /// Every name that counts as known by exact match. It compares ignoring case, so
    /// "octopus.action.aws.region" matches "Octopus.Action.Aws.Region". A constructor sets it once
    /// and nothing changes it afterwards.
    /// </summary>
    readonly IImmutableSet<string> knownVariables;
    /// <summary>
    /// Prefixes that make any name starting with them known; for example, a name beginning with
    /// "Octopus.Environment.MachinesInRole" counts whatever follows it. Both constructors fill this
    /// list with the same four entries, so a change to one list has to be repeated in the other.
    /// </summary>
    readonly IImmutableList<string> knownPrefixes;

    /// <summary>
    /// Builds the known set from two sources: the fixed names in AdditionalKnownVariables, and
    /// every name and deprecated alias the collector reports. Both go into one case-insensitive
    /// HashSet first, so a name that appears in both sources, or several times in the fixed list,
    /// ends up as a single entry.
    /// </summary>
    public KnownVariableDetector(SpecialVariableCollector specialVariableCollector)
    {
        // The ServiceNow prefix and the two script module prefixes come from constants, and the
        // last entry is a literal. Matching against these uses StartsWith with no comparison
        // argument, which is case-sensitive, unlike the exact-name lookup.
        knownPrefixes = new[]
            {
                CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ServiceNowVariablePrefix,
                SpecialVariables.Script.ModulePrefix,
                SpecialVariables.Script.ModuleLanguagePrefix,
                "Octopus.Environment.MachinesInRole"
            }
            .ToImmutableList();

        // Gets the case-insensitive comparer already while names are being gathered, so names that
        // differ only by letter case collapse into one entry here.
        var allKnownVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        allKnownVariables.AddRange(AdditionalKnownVariables());
        allKnownVariables.AddRange(specialVariableCollector.GetAllSpecialVariableNamesIncludingDeprecatedAliases());

        // Freezes the gathered names into the immutable set, again ignoring case, so lookups in
        // IsKnownVariableInner match regardless of letter case.
        knownVariables = allKnownVariables.ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses only the names the caller passes: neither AdditionalKnownVariables nor any special
    /// variable is added. The prefix list is still the same fixed four entries.
    /// </summary>
    public KnownVariableDetector(IImmutableSet<string> knownVariables)
    {
        knownPrefixes = new[]
            {
                CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ServiceNowVariablePrefix,
                SpecialVariables.Script.ModulePrefix,
                SpecialVariables.Script.ModuleLanguagePrefix,
                "Octopus.Environment.MachinesInRole"
            }
            .ToImmutableList();

        // Rebuilds the caller's set with a case-insensitive comparer, so lookups ignore case even
        // when the passed set compared case-sensitively. Names in it that differ only by case
        // collapse into one.
        this.knownVariables = knownVariables.ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true at the first of three forms of the name that IsKnownVariableInner accepts, and
    /// false only when all three fail. The same actions list goes to each try, so an action-keyed
    /// name can be rewritten in any of the forms.
    /// </summary>
    public bool IsKnownVariable(string variableNameAsSeenInManifest, IReadOnlyCollection<DeploymentAction> actions)
    {
        // First try: the name exactly as it appears in the manifest. This covers plain names and
        // action-keyed ones, which the inner check can rewrite.
        if (IsKnownVariableInner(variableNameAsSeenInManifest, actions))
            return true;

        // The second try checks the form that VariablePatternGenerator.GetVariablePattern builds
        // from the raw name. It runs only when the raw name itself was not recognised.
        var variableWithPlaceHolderInDeclaration = VariablePatternGenerator.GetVariablePattern(variableNameAsSeenInManifest);
        if (IsKnownVariableInner(variableWithPlaceHolderInDeclaration, actions))
            return true;

        // Removes every "[*]" from the pattern before the third try; for example,
        // "Octopus.Action[*].Aws.Region" becomes "Octopus.Action.Aws.Region", which is in the
        // fixed list. If the pattern has no "[*]", this form equals the second one and the third
        // try repeats its result.
        var variableWithStepTemplateWildcard = variableWithPlaceHolderInDeclaration.Replace("[*]", string.Empty);
        if (IsKnownVariableInner(variableWithStepTemplateWildcard, actions))
            return true;

        return false;
    }

    /// <summary>
    /// Accepts a single form of a name through three checks in order: exact lookup, lookup after
    /// rewriting an action-keyed name, and prefix match. Being public, it lets a caller test one
    /// form without the pattern fallbacks of IsKnownVariable.
    /// </summary>
    public bool IsKnownVariableInner(string variableNameAsSeenInManifest, IReadOnlyCollection<DeploymentAction> action)
    {
        // Exact lookup, ignoring case. This also covers the package entries built with "*", but
        // only when the checked form carries "*" in that same place.
        if (knownVariables.Contains(variableNameAsSeenInManifest))
            return true;
        
        // The rewrite is tried only when "Octopus.Action[" appears, checked case-sensitively. For
        // example, with an action named "Deploy Web", "Octopus.Action[Deploy
        // Web].Azure.WebAppName" becomes "Octopus.Action.Azure.WebAppName", which is in the fixed
        // list. If no action name matches, the name comes back unchanged and this lookup gives the
        // same answer as the one before it.
        if (variableNameAsSeenInManifest.Contains("Octopus.Action[") &&
            knownVariables.Contains(ConvertActionVariableBackToNonKeyedForm(variableNameAsSeenInManifest, action)))
            return true;

        // Last check: a name that had no exact or rewritten match is known only if it starts with
        // one of the four prefixes, compared case-sensitively.
        return knownPrefixes.Any(knownPrefix => variableNameAsSeenInManifest.StartsWith(knownPrefix));
    }

    /// <summary>
    /// Turns "Octopus.Action[name]." into "Octopus.Action." using the names of the given actions.
    /// Actions are tried in enumeration order, the first whose keyed pattern appears anywhere in
    /// the name wins, and every occurrence of that pattern is replaced. An empty action list, or a
    /// bracket holding text that matches no action name, leaves the name unchanged.
    /// </summary>
    static string ConvertActionVariableBackToNonKeyedForm(string variableNameAsSeenInManifest, IEnumerable<DeploymentAction> action)
    {
        var actionNames = action.Select(a => a.Name);

        foreach (var actionName in actionNames)
        {
            // The trailing dot is part of the pattern. So "Octopus.Action[Web]" with nothing after
            // it is not rewritten, and an action "Web" does not match inside
            // "Octopus.Action[Web2].X", because "]" must follow the name directly.
            var actionNamePattern = $"Octopus.Action[{actionName}].";

            // Contains and Replace here compare ordinally and case-sensitively, so the action name
            // must match the bracketed text exactly, letter case included.
            if (variableNameAsSeenInManifest.Contains(actionNamePattern))
                return variableNameAsSeenInManifest.Replace(actionNamePattern, "Octopus.Action.");
        }

        // Returned unchanged when no action name matches, so the caller's lookup then tests the
        // same name it already tested.
        return variableNameAsSeenInManifest;
    }

    /// <summary>
    /// Fixed names that the first constructor adds on top of the collector's special variables.
    /// Most are full dotted names and some come from constants. Some, such as "None",
    /// "RollingUpdate" or "Parallel", are bare words, so a name of exactly that word also counts as
    /// known. Entries listed more than once collapse into one entry because they are added to a
    /// set.
    /// </summary>
    static string[] AdditionalKnownVariables()
    {
        // The last five entries are built by the KnownVariables package helpers with "*" as the
        // package argument. Exact lookup matches them only when the checked form has "*" at that
        // same position.
        return new[]
        {
            "Octopus.Action.Amazon.AccessKey",
            "Octopus.Action.Amazon.SecretKey",
            "Octopus.Action.Amazon.RoleArn",
            "Octopus.Action.Amazon.SessionDuration",
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.AccountId,
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.UseInstanceRole,
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.AwsRegion,
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.AssumeRole,
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.AssumedRoleArn,
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.AssumedRoleSession,
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.AssumeRoleSessionDurationSeconds,
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.IamCapabilities,
            CalvaDor.Extensibility.Sashimi.Aws.Accounts.SpecialVariables.Action.Aws.AssumeRoleExternalId,
            CalvaDor.Extensibility.JiraServiceManagementIntegration.SpecialVariables.ChangeRequestNumber,
            CalvaDor.Extensibility.JiraServiceManagementIntegration.SpecialVariables.ChangeRequestId,
            CalvaDor.Extensibility.JiraServiceManagementIntegration.SpecialVariables.ConnectionParameters.Id,
            CalvaDor.Extensibility.JiraServiceManagementIntegration.SpecialVariables.ConnectionParameters.Name,
            CalvaDor.Extensibility.JiraServiceManagementIntegration.SpecialVariables.ConnectionParameters.BaseUrl,
            CalvaDor.Extensibility.JiraServiceManagementIntegration.SpecialVariables.ConnectionParameters.Username,
            CalvaDor.Extensibility.JiraServiceManagementIntegration.SpecialVariables.ConnectionParameters.Token,
            "Octopus.Action.Azure.SubscriptionId",
            "Octopus.Action.Azure.ClientId",
            "Octopus.Action.Azure.TenantId",
            "Octopus.Action.Azure.Password",
            "Octopus.Action.Azure.Environment",
            "Octopus.Action.Azure.ResourceManagementEndPoint",
            "Octopus.Action.Azure.ActiveDirectoryEndPoint",
            "Octopus.Action.Azure.WebAppName",
            "Octopus.Action.Azure.DeploymentSlot",
            "Octopus.Action.Azure.ResourceGroupName",
            "Octopus.Action.Azure.AccountId",
            "Octopus.HealthCheck.AzureWebApp",
            "Octopus.TargetDiscovery.AzureWebApp",
            "Octopus.AzureAppService",
            "Octopus.Action.Azure.AppSettings",
            "Octopus.Action.Azure.DeploymentType",
            "Octopus.Account.AccountType",
            "Octopus.Account.Id",
            "Octopus.Action.Azure.CloudServiceName",
            "Octopus.Action.Azure.StorageAccountName",
            "Octopus.Action.Azure.Slot",
            "Octopus.Action.Azure.SwapIfPossible",
            "Octopus.Action.Azure.UseCurrentInstanceCount",
            "Octopus.Action.Azure.SubscriptionId",
            "Octopus.Action.Azure.CertificateThumbprint",
            "Octopus.Action.Azure.CertificateBytes",
            "Octopus.Action.Azure.Environment",
            "Octopus.Action.Azure.ServiceManagementEndPoint",
            "Octopus.Action.Azure.StorageEndpointSuffix",
            "Octopus.HealthCheck.AzureCloudService",
            "Octopus.Action.Azure.AccountId",
            "Octopus.Action.Azure.IsLegacyMode",
            "Octopus.Action.Azure.ResourceGroupName",
            "Octopus.Action.Azure.AccountId",
            "Octopus.AzureResourceGroup",
            "Octopus.Action.Azure.ResourceGroupDeploymentMode",
            "Octopus.Action.Azure.TemplateSource",
            "Octopus.Action.Azure.ResourceGroupTemplate",
            "Octopus.Action.Azure.ResourceGroupTemplateParameters",
            "Octopus.AzurePowerShell",
            "OctopusUseBundledAzureModules",
            "OctopusUseBundledAzureCLI",
            "Octopus.Action.Azure.UseBundledAzurePowerShellModules",
            "Octopus.Action.Azure.AccountId",
            "Octopus.Action.Azure.AccountId",
            "Octopus.Action.ServiceFabric.PublishProfileFile",
            "Octopus.Action.ServiceFabric.IsLegacyMode",
            "Octopus.Action.ServiceFabric.ConnectionEndpoint",
            "Octopus.Action.ServiceFabric.SecurityMode",
            "Octopus.Action.ServiceFabric.ServerCertThumbprint",
            "Octopus.Action.ServiceFabric.ClientCertVariable",
            "Octopus.Action.ServiceFabric.AadCredentialType",
            "Octopus.Action.ServiceFabric.AadClientCredentialSecret",
            "Octopus.Action.ServiceFabric.AadUserCredentialUsername",
            "Octopus.Action.ServiceFabric.AadUserCredentialPassword",
            "Octopus.Action.ServiceFabric.CertificateStoreLocation",
            "Octopus.Action.ServiceFabric.CertificateStoreName",
            "Octopus.HealthCheck.AzureServiceFabricApp",
            "Octopus.AzureServiceFabricApp",
            "Octopus.AzureServiceFabricPowerShell",
            "Octopus.Account.AccountType",
            "Octopus.Action.Azure.WebAppName",
            "Octopus.Action.Azure.DeploymentSlot",
            "Octopus.Action.Azure.ResourceGroupName",
            "Octopus.Action.Azure.AccountId",
            "Octopus.HealthCheck.AzureWebApp",
            "Octopus.AzureWebApp",
            "OctopusUseBundledAzureModules",
            "OctopusUseBundledAzureCLI",
            "OctopusDisableAzureCLI",
            "Octopus.Action.Azure.UseBundledAzurePowerShellModules",
            "Octopus.Action.Azure.IsLegacyMode",
            "Octopus.Action.GoogleCloudAccount.JsonKey",
            "Octopus.GoogleCloudScripting",
            "Octopus.Action.GoogleCloudAccount.Variable",
            "Octopus.Action.GoogleCloud.UseVMServiceAccount",
            "Octopus.Action.GoogleCloud.ImpersonateServiceAccount",
            "Octopus.Action.GoogleCloud.ServiceAccountEmails",
            "Octopus.Action.Terraform.Template",
            "Octopus.Action.Terraform.TemplateParameters",
            "Octopus.Action.Terraform.RunAutomaticFileSubstitution",
            "Octopus.Action.Terraform.ManagedAccount",
            "Octopus.Action.Terraform.AzureAccount",
            "Octopus.Action.Terraform.AllowPluginDownloads",
            "Octopus.Action.Terraform.PluginsDirectory",
            "Octopus.Action.Terraform.TemplateDirectory",
            "Octopus.Action.Terraform.FileSubstitution",
            "Octopus.Action.Terraform.Workspace",
            "Octopus.Action.Terraform.CustomTerraformExecutable",
            "Octopus.Action.Terraform.AttachLogFile",
            "Octopus.Action.Terraform.AdditionalInitParams",
            "Octopus.Action.Terraform.AdditionalActionParams",
            "Octopus.Action.Terraform.VarFiles",
            "Octopus.Action.Terraform.ManagedAccount",
            "Octopus.Action.Terraform.AzureAccount",
            "TerraformPlanOutput",
            "TerraformPlanDetailedExitCode",
            "Octopus.Action.Terraform.EnvVariables",
            "Octopus.Action.AwsAccount.Variable",
            "Octopus.Action.AwsAccount.UseInstanceRole",
            "Octopus.Action.Aws.Region",
            "Octopus.Action.Aws.AssumeRole",
            "Octopus.Action.Aws.AssumedRoleArn",
            "Octopus.Action.Aws.AssumedRoleSession",
            "Octopus.Calamari.TerraformCliPath",
            "Octopus.Action.AzureAccount.Variable",
            "Octopus.Action.Aws.TemplateSource",
            "Octopus.Action.Aws.WaitForCompletion",
            "Octopus.Action.Aws.DisableRollback",
            "OctopusUseBundledAwsPowerShellModules",
            "OctopusUseBundledAwsCLI",
            "Octopus.Action.Aws.CloudFormationStackName",
            "Octopus.Action.Aws.CloudFormationTemplate",
            "Octopus.Action.Aws.CloudFormationTemplateS3URL",
            "Octopus.Action.Aws.CloudFormationParametersS3URL",
            "Octopus.Action.Aws.CloudFormationTemplateParameters",
            "Octopus.Action.Aws.CloudFormationTemplateParametersRaw",
            "Octopus.Action.Aws.CloudFormation.RoleArn",
            "Octopus.Action.Aws.CloudFormation.Tags",
            "Octopus.Features.CloudFormation.ChangeSet.Feature",
            "Octopus.Action.Aws.CloudFormation.ChangeSet.Name",
            "Octopus.Action.Aws.CloudFormation.ChangeSet.Defer",
            "Octopus.Action.Aws.CloudFormation.ChangeSet.GenerateName",
            "Octopus.Action.Aws.CloudFormation.ChangeSet.Arn",
            "Octopus.Action.Aws.S3.BucketName",
            "Octopus.Action.Aws.S3.FileSelections",
            "Octopus.Action.Aws.S3.PackageOptions",
            "Octopus.Action.Aws.S3.TargetMode",
            
            "Octopus.KubernetesAgent.ScriptPods.ServiceAccountName",
            "Octopus.HelmChartUpgrade",
            "Octopus.Action.Helm.ReleaseName",
            "Octopus.Action.Helm.CustomHelmExecutable",
            "HelmExe",
            "Octopus.KubernetesRunScript",
            "Octopus.KubernetesDeployContainers",
            "Octopus.KubernetesDeployRawYaml",
            "Octopus.KubernetesDeployService",
            "Octopus.KubernetesDeployIngress",
            "Octopus.KubernetesDeployConfigMap",
            "Octopus.KubernetesDeploySecret",
            "Octopus.Kubernetes.Kustomize",
            "Octopus.Action.Kubernetes.DeploymentTimeout",
            "Octopus.Action.Kubernetes.StabilizationTimeout",
            "Octopus.Action.Kubernetes.ResourceStatusCheck",
            "Octopus.Kubernetes.SelectionStrategyVersion",
            "SelectionStrategyVersion2",
            "None",
            "External",
            "Managed",
            "RollingUpdate",
            "OrderedReady",
            "Parallel",
            "OnDelete",
            "ReadOnlyMany",
            "ReadWriteMany",
            "ReadWriteOnce",
            "Recreate",
            "Block",
            "Filesystem",
            "BlueGreen",
            "Octopus.Action.KubernetesContainers.DeploymentName",
            "Octopus.Action.KubernetesContainers.DeploymentResourceType",
            "Octopus.Action.KubernetesContainers.PodManagementPolicy",
            "Octopus.Action.KubernetesContainers.ServiceNameType",
            "Octopus.Action.KubernetesContainers.StatefulSetServiceName",
            "Octopus.Action.KubernetesContainers.PersistentVolumeClaims",
            "Octopus.Action.KubernetesContainers.Partition",
            "Octopus.Action.KubernetesContainers.ComputedDeploymentName",
            "Octopus.Action.KubernetesContainers.DeploymentPaused",
            "Octopus.Action.KubernetesContainers.ProgressDeadlineSeconds",
            "Octopus.Action.KubernetesContainers.TerminationGracePeriodSeconds",
            "Octopus.Action.KubernetesContainers.PodReadinessGates",
            "Octopus.Action.KubernetesContainers.DeploymentNameTemplate",
            "Octopus.Action.KubernetesContainers.ServiceName",
            "Octopus.Action.KubernetesContainers.IngressName",
            "Octopus.Action.KubernetesContainers.IngressClassName",
            "Octopus.Action.KubernetesContainers.CustomResourceNames",
            "Octopus.Action.KubernetesContainers.IngressAnnotations",
            "Octopus.Action.KubernetesContainers.IngressTlsCertificates",
            "Octopus.Action.KubernetesContainers.DeploymentLabels",
            "Octopus.Action.KubernetesContainers.SelectorLabels",
            "Octopus.Action.KubernetesContainers.DeploymentStyle",
            "Octopus.Action.KubernetesContainers.MaxUnavailable",
            "Octopus.Action.KubernetesContainers.MaxSurge",
            "Octopus.Action.KubernetesContainers.DnsPolicy",
            "Octopus.Action.KubernetesContainers.DnsConfigNameservers",
            "Octopus.Action.KubernetesContainers.DnsConfigSearches",
            "Octopus.Action.KubernetesContainers.DnsConfigOptions",
            "Octopus.Action.KubernetesContainers.HostNetwork",
            "Octopus.Action.KubernetesContainers.Containers",
            "Octopus.Action.KubernetesContainers.DeploymentWait",
            "Octopus.Action.KubernetesContainers.PodAffinity",
            "Octopus.Action.KubernetesContainers.PodAntiAffinity",
            "Octopus.Action.KubernetesContainers.NodeAffinity",
            "Octopus.Action.KubernetesContainers.Tolerations",
            "Octopus.Action.KubernetesContainers.CombinedVolumes",
            "Octopus.Action.KubernetesContainers.IngressRules",
            "Octopus.Action.KubernetesContainers.Replicas",
            "Octopus.Action.KubernetesContainers.RevisionHistoryLimit",
            "Octopus.Action.KubernetesContainers.MinReadySeconds",
            "Octopus.Action.KubernetesContainers.DeploymentAnnotations",
            "Octopus.Action.KubernetesContainers.PodAnnotations",
            "Octopus.Action.KubernetesContainers.ServicePorts",
            "Octopus.Action.KubernetesContainers.ServiceType",
            "Octopus.Action.KubernetesContainers.LoadBalancerAnnotations",
            "Octopus.Action.KubernetesContainers.ServiceClusterIp",
            "Octopus.Action.KubernetesContainers.ServiceLoadBalancerIp",
            "Octopus.Features.KubernetesDeployment",
            "Octopus.Features.KubernetesService",
            "Octopus.Features.KubernetesIngress",
            "Octopus.Features.KubernetesCustomResource",
            "Octopus.Features.KubernetesConfigMap",
            "Octopus.Action.KubernetesContainers.KubernetesConfigMapEnabled",
            "Octopus.Action.KubernetesContainers.Completions",
            "Octopus.Action.KubernetesContainers.Parallelism",
            "Octopus.Action.KubernetesContainers.BackoffLimit",
            "Octopus.Action.KubernetesContainers.ActiveDeadlineSeconds",
            "Octopus.Action.KubernetesContainers.TtlSecondsAfterFinished",
            "Octopus.Action.KubernetesContainers.RestartPolicy",
            "Octopus.Action.KubernetesContainers.KubernetesSecretEnabled",
            "Octopus.Features.KubernetesSecret",
            "Octopus.Action.KubernetesContainers.DefaultRulePort",
            "Octopus.Action.KubernetesContainers.DefaultRuleServiceName",
            "Octopus.Action.KubernetesContainers.ConfigMapName",
            "Octopus.Action.KubernetesContainers.ConfigMapValues",
            "Octopus.Action.KubernetesContainers.ConfigMapFiles",
            "Octopus.Action.KubernetesContainers.ComputedConfigMapName",
            "Octopus.Action.KubernetesContainers.SecretName",
            "Octopus.Action.KubernetesContainers.SecretValues",
            "Octopus.Action.KubernetesContainers.SecretFiles",
            "Octopus.Action.KubernetesContainers.ComputedSecretName",
            "Octopus.Action.KubernetesContainers.ConfigMapNameTemplate",
            "Octopus.Action.KubernetesContainers.SecretNameTemplate",
            "Octopus.Action.KubernetesContainers.ComputedLabels",
            "Octopus.Action.KubernetesContainers.PodSecurityFsGroup",
            "Octopus.Action.KubernetesContainers.PodSecurityRunAsGroup",
            "Octopus.Action.KubernetesContainers.PodSecurityRunAsUser",
            "Octopus.Action.KubernetesContainers.PodSecurityRunAsNonRoot",
            "Octopus.Action.KubernetesContainers.PodSecuritySeLinuxLevel",
            "Octopus.Action.KubernetesContainers.PodSecuritySeLinuxRole",
            "Octopus.Action.KubernetesContainers.PodSecuritySeLinuxType",
            "Octopus.Action.KubernetesContainers.PodSecuritySeLinuxUser",
            "Octopus.Action.KubernetesContainers.PodSecuritySysctls",
            "Octopus.Action.KubernetesContainers.PodSecuritySupplementalGroups",
            "Octopus.Action.KubernetesContainers.CustomResourceYaml",
            "Octopus.Action.KubernetesContainers.CustomResourceYamlFileName",
            "Octopus.Action.Kubernetes.Kustomize.OverlayPath",
            "Octopus.Action.KubernetesContainers.PodServiceAccountName",
            "Octopus.Action.KubernetesContainers.Namespace",
            "Octopus.Action.KubernetesContainers.PriorityClassName",
            "Octopus.Action.KubernetesContainers.HostAliases",
            "Octopus.Action.Kubernetes.ClusterUrl",
            "Octopus.Action.Kubernetes.CertificateAuthority",
            "Octopus.Action.Kubernetes.CertificateAuthorityPath",
            "Octopus.Action.Kubernetes.ClientCertificate",
            "Octopus.Action.Kubernetes.Namespace",
            "Octopus.Action.Kubernetes.SkipTlsVerification",
            "Octopus.Action.Kubernetes.ProxyId",
            "Octopus.Action.Kubernetes.EksClusterName",
            "Octopus.Action.Kubernetes.AksClusterName",
            "Octopus.Action.Kubernetes.GkeClusterName",
            "Octopus.Action.Kubernetes.GkeUseClusterInternalIp",
            "Octopus.Action.Kubernetes.AksAdminLogin",
            "Octopus.Action.Kubernetes.AksClusterResourceGroup",
            "Octopus.Action.Kubernetes.PodServiceAccountTokenPath",
            "Octopus.Action.Kubernetes.Discovery",
            "Octopus.Action.JavaArchive.DeployExploded",
            "Octopus.Action.JiraIntegration.ServiceDesk.ServiceId",
            "Octopus.Action.Nginx.Server.Bindings",
            "Octopus.Action.Nginx.Server.ConfigName",
            "Octopus.Action.Nginx.Server.HostName",
            "Octopus.Action.Nginx.Server.Locations",
            "Octopus.Action.SubstituteInFiles.Enabled",
            "Octopus.Action.SubstituteInFiles.OutputEncoding",
            "Octopus.Action.SubstituteInFiles.TargetFiles",
            "Octopus.Action.WebApplication.WebRootType",
            "Octopus.Action.WindowsService.Arguments",
            "Octopus.Action.WindowsService.CreateOrUpdateService",
            "Octopus.Action.WindowsService.CustomAccountName",
            "Octopus.Action.WindowsService.CustomAccountPassword",
            "Octopus.Action.WindowsService.Dependencies",
            "Octopus.Action.WindowsService.Description",
            "Octopus.Action.WindowsService.DesiredStatus",
            "Octopus.Action.WindowsService.DisplayName",
            "Octopus.Action.WindowsService.ExecutablePath",
            "Octopus.Action.WindowsService.ServiceAccount",
            "Octopus.Action.WindowsService.ServiceName",
            "Octopus.Action.WindowsService.StartMode",
            "Octopus.Aws.Account",
            "Octopus.Aws.Regions",
            "Octopus.Aws.AssumedRole.Arn",
            "Octopus.Aws.AssumedRole.SessionDuration",
            "Octopus.Aws.AssumedRole.SessionName",
            "Octopus.Aws.AssumedRole.ExternalId",
            "Octopus.Azure.Account",
            "Octopus.Aws.WorkerPool",
            "Octopus.OpenIdConnect.Audience",
            "Octopus.OpenIdConnect.Jwt",
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ChangeRequestNumber,
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ChangeRequestId,
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ConnectionParameters.Id,
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ConnectionParameters.Name,
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ConnectionParameters.BaseUrl,
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ConnectionParameters.OAuthClientId,
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ConnectionParameters.OauthClientSecret,
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ConnectionParameters.Username,
            CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables.ConnectionParameters.Password,
            "Octopus.ServiceNowIntegration.IsEnabled",
            SpecialVariables.Action.GitResource.CommitHash,
            SpecialVariables.Action.GitResources.GitResourceCollection,
            "Octopus.Action.GitResource.OriginalPath",
            "Octopus.Action.GitResource.ExtractedPath",
            "Octopus.Action.GitResource.RepositoryUrl",
            KnownVariables.Action.Packages.FeedIdForPackage("*"),
            KnownVariables.Action.Packages.ImageForPackage("*"),
            KnownVariables.Action.Packages.RegistryForPackage("*"),
            KnownVariables.Action.Packages.FeedUserNameForPackage("*"),
            KnownVariables.Action.Packages.FeedPasswordForPackage("*")
        };
    }
}
