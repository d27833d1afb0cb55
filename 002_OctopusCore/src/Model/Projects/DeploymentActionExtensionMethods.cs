/*
 * Classifies deployment actions and reads typed values from their string-keyed property bag, using
 * fixed lists of action types and maps of property keys. Most members are predicates over
 * ActionType and Properties, and several build on others: IsDependencyAction combines the package,
 * git and Helm checks, and one private RequiresAccount serves both deployment actions and action
 * templates. Property getters either return null when a key is absent or throw. The scenario
 * checks chain environment, channel, tenant-tag and skip filters. Two members read the ArgoCD
 * pull-request environment list and rewrite it in place, and only for actions that commit per
 * environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.CoreUtilities.Extensions;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Features.Steps;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects;

public static class DeploymentActionExtensionMethods
{
    /// <summary>
    /// Public list of script action types, matched case-insensitively by
    /// IsActionTypeAScriptActionType and so by IsScriptAction.
    /// </summary>
    public static readonly IReadOnlyList<string> ScriptActionTypes = new[]
    {
        SpecialVariables.Action.Script.ActionTypeName,
        "Octopus.AzurePowerShell",
        "Octopus.AzureServiceFabricPowerShell",
        SpecialVariables.Action.Kubernetes.RunKubectlScriptActionTypeName
    };

    /// <summary>
    /// Action types that IsPackageAction treats as package actions even when they carry no package
    /// references. They are compared case-insensitively.
    /// </summary>
    private static readonly string[] PackageActionTypes =
    {
        SpecialVariables.Action.Package.TransferPackageActionTypeName,
        SpecialVariables.Action.Package.ActionTypeName,
        SpecialVariables.Action.Iis.ActionTypeName,
        "Octopus.AzureWebApp",
        "Octopus.AzureServiceFabricApp",
        SpecialVariables.Action.Docker.ActionTypeNameForRun,
        SpecialVariables.Action.Docker.ActionTypeNameForCompose,
        SpecialVariables.Action.Tomcat.DeployActionTypeName,
        SpecialVariables.Action.WildFly.DeployActionTypeName
    };

    /// <summary>
    /// Action types that must download the package from the CalvaDor onto the
    /// Tentacle, rather than being permitted to download directly from the source feed.
    /// Used for Docker containers, which pass the archive to docker via the tar pipeline.
    /// </summary>
    private static readonly string[] ActionTypesThatMustDownloadFromTarget =
    {
        SpecialVariables.Action.Docker.ActionTypeNameForRun,
        SpecialVariables.Action.Docker.ActionTypeNameForCompose
    };

    /// <summary>
    /// Action types that always require an account in RequiresAccount, whatever properties they
    /// carry.
    /// </summary>
    private static readonly string[] AccountRelatedActionTypes =
    {
        "Octopus.AzurePowerShell"
    };

    /// <summary>
    /// Action types that require an account only when the Azure account id or the legacy-mode
    /// property is also present.
    /// </summary>
    private static readonly string[] ConditionalAccountRelatedActionTypes =
    {
        "Octopus.AzureWebApp"
    };

    /// <summary>
    /// Maps a property key to the value that marks a git-repository source.
    /// IsProjectRepositoryGitResourceAction needs any one pair to match exactly, plus a git source
    /// of "Project".
    /// </summary>
    private static readonly IDictionary<string, string> GitRepositoryActionProperties =
        new Dictionary<string, string>
        {
            { SpecialVariables.Action.Script.ScriptSource, "GitRepository" },
            { "Octopus.Action.Aws.TemplateSource", "GitRepository" },
            { SpecialVariables.Action.AzureResourceGroup.TemplateSource, "GitRepository" }
        };

    /// <summary>
    /// Maps an action type to the property that holds its template source. GetScriptSource reads
    /// that property before the generic ScriptSource. Lookup uses the default case-sensitive string
    /// comparer.
    /// </summary>
    private static readonly IDictionary<string, string> CustomScriptSourcePropertiesByStepType = new Dictionary<string, string>
    {
        { "Octopus.AzureResourceGroup", SpecialVariables.Action.AzureResourceGroup.TemplateSource },
        { "Octopus.AwsRunCloudFormation", "Octopus.Action.Aws.TemplateSource" },
    };

    // These are step template based actions, but as they're Core, they always share the same Octopus managed step template ID
    private static readonly string[] ArgoCDWithConditionalEnvironmentReferenceActionTypes =
    {
        ArgoCDActionNames.UpdateArgoCDApplicationImageTags,
        ArgoCDActionNames.UpdateArgoCDApplicationManifests,
    };

    /// <summary>
    /// Non-script Kubernetes action types that need their (inlined) YAML payloads analysed by the
    /// Core-side Kubernetes analyzers - most notably to surface Kubernetes YAML logs on the task
    /// despite these actions not operating under the <see cref="KubernetesSpecialVariables.Action.Kubernetes.AllActionTypes"/>
    /// whitelist used for the script case.
    /// </summary>
    private static readonly HashSet<string> NonScriptKubernetesActionTypes = new()
    {
        "Octopus.HelmChartUpgrade",
        "Octopus.KubernetesDeployContainers",
        "Octopus.KubernetesDeployRawYaml",
        "Octopus.KubernetesDeployService",
        "Octopus.KubernetesDeployIngress",
        "Octopus.KubernetesDeployConfigMap",
        "Octopus.KubernetesDeploySecret",
        "Octopus.Kubernetes.Kustomize",
        "kustomize"
    };

    /// <summary>
    /// True if a script body property is present, even on a non-script action type, or if the
    /// action type is in ScriptActionTypes.
    /// </summary>
    public static bool IsScriptAction(this DeploymentAction action) =>
        action.Properties.ContainsKey(SpecialVariables.Action.Script.ScriptBody)
        || IsActionTypeAScriptActionType(action.ActionType);

    public static bool IsIisWebsiteDeploymentType(this DeploymentAction action) => action.IsIisDeploymentType(SpecialVariables.Action.Iis.DeploymentType.WebSite);

    /// <summary>
    /// Unlike the script type checks here, this uses the plain Contains of AllActionTypes, with no
    /// case-insensitive comparer.
    /// </summary>
    public static bool IsKubernetesDeploymentType(this DeploymentAction action) => KubernetesSpecialVariables.Action.Kubernetes.AllActionTypes.Contains(action.ActionType);

    public static bool IsVirtualDirectoryDeploymentType(this DeploymentAction action) => action.IsIisDeploymentType(SpecialVariables.Action.Iis.DeploymentType.VirtualDirectory);

    public static bool IsWebApplicationDeploymentType(this DeploymentAction action) => action.IsIisDeploymentType(SpecialVariables.Action.Iis.DeploymentType.WebApplication);

    /// <summary>
    /// Applies only to IIS actions or to package actions. Any package action that carries the IIS
    /// deployment type property can therefore match. The value is compared without regard to case,
    /// so a value differing only in letter case from deploymentType still returns true.
    /// </summary>
    public static bool IsIisDeploymentType(this DeploymentAction action, string deploymentType)
    {
        if (action.ActionType == SpecialVariables.Action.Iis.ActionTypeName || action.IsPackageAction())
            if (action.Properties.ContainsKey(SpecialVariables.Action.Iis.WebSite.DeploymentType.Name))
                return string.Equals(action.Properties[SpecialVariables.Action.Iis.WebSite.DeploymentType.Name]?.Value, deploymentType,
                    StringComparison.OrdinalIgnoreCase);

        return false;
    }

    /// <summary>
    /// Matches case-insensitively, so a lower-case variant of a listed type still counts as a
    /// script action type.
    /// </summary>
    public static bool IsActionTypeAScriptActionType(string actionType) => ScriptActionTypes.Contains(actionType, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True if any of the five dependency checks passes. gitSourceReferencePaths is used only by
    /// the step-package check.
    /// </summary>
    public static bool IsDependencyAction(this DeploymentAction action, IEnumerable<string> gitSourceReferencePaths) =>
        action.IsPackageAction()
        || action.IsExternalRepositoryGitResourceAction()
        || action.IsProjectRepositoryGitResourceAction()
        || action.IsStepPackageProjectRepositoryGitResourceAction(gitSourceReferencePaths)
        || action.IsHelmValuesProjectRepositoryAction();

    public static bool IsProjectRepositoryGitResourceAction(this DeploymentAction action)
    {
        // Exact, case-sensitive value match. For example, a script source of "GitRepository"
        // passes, but "gitrepository" does not.
        var matchesProperties =
            GitRepositoryActionProperties.Any(p =>
                action.Properties.ContainsKey(p.Key) && action.Properties[p.Key].Value == p.Value);
        // Both conditions must hold. A git-repository source with Source "External" returns false
        // here and is left to the external-repository check.
        var hasCorrectSourceProperty =
            action.Properties.ContainsKey(SpecialVariables.Action.GitRepository.Source)
            && action.Properties[SpecialVariables.Action.GitRepository.Source].Value == "Project";
        return matchesProperties && hasCorrectSourceProperty;
    }

    /// <summary>
    /// Only step-package actions are inspected. Each path is resolved lazily against the action's
    /// inputs, and Any stops at the first token whose type is "project".
    /// </summary>
    public static bool IsStepPackageProjectRepositoryGitResourceAction(this DeploymentAction action, IEnumerable<string> gitSourceReferencePaths)
    {
        if (action.IsFromStepPackage())
        {
            var tokens = gitSourceReferencePaths.Select(path => action.Inputs.GetTokenAt(path));
            return tokens.Any(IsProjectTypeGitSourceReferenceToken);
        }

        return false;
    }

    /// <summary>
    /// Walks the paths in order and returns the referenceId of the first token of project type. It
    /// returns null for actions that are not from a step package, or when no path resolves to such
    /// a token.
    /// </summary>
    public static string? GetGitSourcePackageReferenceId(this DeploymentAction action, IEnumerable<string> gitSourceReferencePaths)
    {
        if (!action.IsFromStepPackage())
            return null;

        foreach (var path in gitSourceReferencePaths)
        {
            var gitSourceReferenceToken = action.Inputs.GetTokenAt(path);
            if (IsProjectTypeGitSourceReferenceToken(gitSourceReferenceToken))
                return gitSourceReferenceToken["referenceId"].ToString();
        }

        return null;
    }

    /// <summary>
    /// NotNullWhen(true) tells the compiler the token is non-null after a true result, which lets
    /// GetGitSourcePackageReferenceId index it without a null check. The type must equal "project"
    /// exactly, with the same case.
    /// </summary>
    private static bool IsProjectTypeGitSourceReferenceToken([NotNullWhen(true)] JToken? gitSourceReferenceToken)
    {
        var typeProperty = gitSourceReferenceToken?["type"];
        return typeProperty is not null && typeProperty.ToString() == "project";
    }

    /// <summary>
    /// The property pattern yields false both when GitDependencies is null and when it is empty.
    /// </summary>
    public static bool IsExternalRepositoryGitResourceAction(this DeploymentAction action) =>
        action.GitDependencies is { Count: > 0 };

    /// <summary>
    /// Any one of three signals is enough: at least one package reference, a type listed in
    /// PackageActionTypes (ignoring case), or a configured container.
    /// </summary>
    public static bool IsPackageAction(this DeploymentAction action)
    {
        return action.Packages.Any()
               || PackageActionTypes.Contains(action.ActionType, StringComparer.OrdinalIgnoreCase)
               || action.Container.IsConfigured();
    }

    public static bool IsDeployReleaseAction(this DeploymentAction action)
    {
        return action.Properties.ContainsKey(SpecialVariables.Action.DeployRelease.ProjectId.Name);
    }

    public static bool HasAutoRetryEnabled(this DeploymentAction action)
    {
        // Absent key means disabled. A present value must be a plain integer, or int.Parse throws
        // instead of returning false. Zero or negative counts as disabled, so "3" is enabled and
        // "0" is not.
        return action.Properties.ContainsKey(SpecialVariables.Action.AutoRetry.MaximumCount)
               && int.Parse(action.Properties[SpecialVariables.Action.AutoRetry.MaximumCount].Value) > 0;
    }

    public static bool HasTimeoutEnabled(this DeploymentAction action)
    {
        // Same rule as auto-retry: a missing key or a value of zero or less means no timeout, and
        // a non-integer value makes int.Parse throw.
        return action.Properties.ContainsKey(SpecialVariables.Action.ExecutionTimeout.Minutes)
               && int.Parse(action.Properties[SpecialVariables.Action.ExecutionTimeout.Minutes].Value) > 0;
    }

    /// <summary>
    /// Returns true for action types that cannot safely have the Calamari CLI downloading the
    /// package directly from the feed, and must instead receive the package on the target.
    /// Currently returns true for Docker containers because the downstream docker invocation
    /// receives the package archive via the Calamari tar pipeline, which assumes that the .nupkg
    /// has already been downloaded locally. In addition, it prevents these actions from displaying
    /// the download worker table which is not useful to users utilising Docker containers.
    /// </summary>
    public static bool MustDownloadPackageOnTarget(this DeploymentAction action)
    {
        return ActionTypesThatMustDownloadFromTarget.Contains(action.ActionType, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Delegates to the shared private check using only this action's properties and type.
    /// </summary>
    public static bool RequiresAccount(this DeploymentAction action)
    {
        return RequiresAccount(action.Properties, action.ActionType);
    }

    public static bool RequiresAccount(this IActionTemplate action, IControlTypeRegistry controlTypeRegistry, IVariableTypeRegistry variableTypeRegistry)
    {
        // Action templates also need an account when any of their parameters is an account
        // parameter, as judged by the control and variable type registries.
        return RequiresAccount(action.Properties, action.ActionType) || action.Parameters.Any(p => p.IsAccount(controlTypeRegistry, variableTypeRegistry));
    }

    static bool RequiresAccount(PropertiesDictionary actionProperties, string actionActionType)
    {
        // Example: an Azure web app action with only the legacy-mode property returns true; with
        // neither that nor an account id it returns false. An Azure PowerShell action returns true
        // even with no properties.
        return actionProperties.ContainsKey(SpecialVariables.Action.Azure.AccountId) ||
               AccountRelatedActionTypes.Contains(actionActionType, StringComparer.OrdinalIgnoreCase) ||
               (ConditionalAccountRelatedActionTypes.Contains(actionActionType, StringComparer.OrdinalIgnoreCase) &&
                (actionProperties.ContainsKey(SpecialVariables.Action.Azure.AccountId) || actionProperties.ContainsKey(SpecialVariables.Action.Azure.IsLegacyMode)));
    }

    public static string GetAccountIdOrExpression(this DeploymentAction action)
    {
        // An account id property that is present and holds a value is returned at once, even for
        // actions that would not otherwise require an account.
        if (action.Properties.ContainsKey(SpecialVariables.Action.Azure.AccountId) && action.Properties[SpecialVariables.Action.Azure.AccountId].HasValue)
            return action.Properties[SpecialVariables.Action.Azure.AccountId].Value;

        // Throws ArgumentException when no account id value exists and the action does not require
        // an account.
        if (!action.RequiresAccount())
            throw new ArgumentException("The action " + action.Name + " doesn't require an Account.", nameof(action));

        // Reached only for actions that require an account but lack an account id value; the
        // property is then read directly and its value returned unchecked.
        return action.Properties[SpecialVariables.Action.Azure.AccountId].Value!;
    }

    public static int GetActionTemplateVersion(this DeploymentAction deploymentAction)
    {
        // Expects the template version property to hold an integer; int.Parse throws on any other
        // value.
        return int.Parse(deploymentAction.Properties[SpecialVariables.Action.Template.Version].Value!);
    }

    public static IReadOnlyCollection<DeploymentEnvironmentIdOrName> GetEnvironmentReferencesFromActionProperties(this DeploymentAction action)
    {
        // Only ArgoCD actions that commit per environment store an environment list. Every other
        // action yields an empty array.
        if (IsArgoCDActionWithPerEnvironmentPullRequests(action) &&
            action.Properties.TryGetValue(SpecialVariables.Action.ArgoCD.PullRequest.Environments, out var environments))
        {
            // Splits the comma-separated property. For example, "Environments-1,Production" gives
            // two references, one an id and one a name.
            return environments.Value.SplitCsv<DeploymentEnvironmentIdOrName>();
        }

        return Array.Empty<DeploymentEnvironmentIdOrName>();
    }

    /// <summary>
    /// Removes (in-memory, not persisted) references to staleEnvironments found in the action properties. Stale environments
    /// are those environments which are no longer valid. This can happen if an environment has been deleted, or (in the case
    /// when migrating data from Octopus OSS to Octopus Cloud) if the environment does not exist in that space/instance.
    /// </summary>
    public static void RemoveStaleEnvironmentReferencesFromActionProperties(this DeploymentAction action,
        IReadOnlyCollection<DeploymentEnvironmentIdOrName> staleEnvironments)
    {
        // Changes only the in-memory property bag. Nothing is changed unless the action is a
        // per-environment ArgoCD action that has the environments property.
        if (IsArgoCDActionWithPerEnvironmentPullRequests(action) &&
            action.Properties.ContainsKey(SpecialVariables.Action.ArgoCD.PullRequest.Environments))
        {
            var environments = action.Properties[SpecialVariables.Action.ArgoCD.PullRequest.Environments].Value.SplitCsv<DeploymentEnvironmentIdOrName>();
            // SplitCsv yields a set here, so ExceptWith removes every stale entry and repeated
            // entries collapse to one.
            environments.ExceptWith(staleEnvironments);
            // The property is always rewritten as a new PropertyValue, even when nothing was
            // removed, and the key stays even when every entry was stale. Example: "Env-1,Env-2"
            // with stale Env-2 becomes "Env-1".
            action.Properties[SpecialVariables.Action.ArgoCD.PullRequest.Environments] =
                new PropertyValue(Octopus.Core.Extensions.StringExtensionMethods.ToCsv(environments.Select(e => e.Value)), false);
        }
    }

    private static bool IsArgoCDActionWithPerEnvironmentPullRequests(DeploymentAction action)
    {
        // The action type is matched ignoring case, but the commit method must be exactly
        // "PerEnvironment". A missing commit method property gives null and therefore false.
        if (ArgoCDWithConditionalEnvironmentReferenceActionTypes.Contains(action.ActionType, StringComparer.OrdinalIgnoreCase))
        {
            return action.Properties.GetValueOrDefault(SpecialVariables.Action.ArgoCD.Git.CommitMethod)?.Value == "PerEnvironment";
        }

        return false;
    }

    public static string? GetActionTemplateId(this DeploymentAction deploymentAction)
    {
        // Returns null both when the key is absent and when its value is null.
        return !deploymentAction.Properties.ContainsKey(SpecialVariables.Action.Template.Id)
            ? null
            : deploymentAction.Properties[SpecialVariables.Action.Template.Id].Value;
    }

    public static bool IsBasedOnStepTemplate(this DeploymentAction deploymentAction)
    {
        // True only when a template id property exists with a non-null value.
        return deploymentAction.GetActionTemplateId() != null;
    }

    public static bool AppliesToScenarioForDeployments(this DeploymentAction action,
        DeploymentEnvironmentBase environment,
        Channel? channel,
        ITenantTagTester tenantTagTester,
        BaseTagTesterFactory tagTesterFactory,
        ReadOnlyVariableCollection variables,
        string[]? skipped = null)
    {
        // A null environment throws before any filter runs. channel and skipped may be null and
        // are passed through to the filters.
        if (environment == null) throw new ArgumentNullException(nameof(environment));

        // The checks short-circuit in order: environment, channel, tenant tags, then skip list. A
        // later check runs only if every earlier one passed.
        return action.AppliesToEnvironment(environment, variables, tagTesterFactory) &&
               action.AppliesToChannel(channel, variables, tagTesterFactory) &&
               action.AppliesToTenantTags(tenantTagTester, variables, tagTesterFactory) &&
               !action.IsSkipped(skipped);
    }

    public static bool IdOrNameMatchesEnvironment(this DeploymentEnvironmentIdOrName idOrName, DeploymentEnvironmentId queryEnv, string? envName)
    {
        // We might have been supplied a name, so check against that too
        return Octopus.Core.Extensions.StringExtensionMethods.EqualsIgnoreCase(idOrName.Value, queryEnv.Value) || Octopus.Core.Extensions.StringExtensionMethods.EqualsIgnoreCase(idOrName.Value, envName);
    }

    public static bool AppliesToScenarioForRunbooks(this DeploymentAction action,
        DeploymentEnvironmentBase environment,
        ITenantTagTester tenantTagTester,
        BaseTagTesterFactory tagTesterFactory,
        ReadOnlyVariableCollection variables,
        string[]? skipped = null)
    {
        if (environment == null) throw new ArgumentNullException(nameof(environment));

        // Same as the deployment scenario check but without the channel filter.
        return action.AppliesToEnvironment(environment, variables, tagTesterFactory) &&
               action.AppliesToTenantTags(tenantTagTester, variables, tagTesterFactory) &&
               !action.IsSkipped(skipped);
    }

    public static string? GetScriptSource(this DeploymentAction action)
    {
        // A small number of steps store the template source in a step-specific property
        // (rather than Octopus.Action.Script.ScriptSource). Check that first so the caller
        // sees a consistent value regardless of step type.
        if (CustomScriptSourcePropertiesByStepType.TryGetValue(action.ActionType, out var customPropertyName) &&
            action.Properties.TryGetValue(customPropertyName, out var customValue) &&
            !string.IsNullOrEmpty(customValue.Value))
        {
            return customValue.Value;
        }

        // Used when the step has no custom source property or that property is empty. For example,
        // an Azure resource group action with an empty template source falls back to ScriptSource
        // here.
        if (action.Properties.TryGetValue(SpecialVariables.Action.Script.ScriptSource, out var scriptSource) &&
            !string.IsNullOrEmpty(scriptSource.Value))
        {
            return scriptSource.Value;
        }

        // Null when neither property exists or both are empty, so callers never see an empty
        // string from this method.
        return null;
    }

    /// <summary>
    /// True for non-script Kubernetes action types that may contain inlined YAML (container
    /// manifests, raw YAML payloads, etc) that we want the Core-side Kubernetes analyzers to
    /// inspect. Script-based Kubernetes action types are handled via IsScriptAction.
    /// </summary>
    public static bool IsNonScriptKubernetesAction(this DeploymentAction action) =>
        NonScriptKubernetesActionTypes.Contains(action.ActionType);

    public static bool IsHelmValuesProjectRepositoryAction(this DeploymentAction action) =>
        HelmTemplateValuesSourceParser.UsesProjectRepository(action.Properties);

    /// <summary>
    /// Null when the consuming action name property is absent or has a null value.
    /// </summary>
    public static string? GetProcessTemplateConsumingActionName(this DeploymentAction deploymentAction)
    {
        return !deploymentAction.Properties.ContainsKey(SpecialVariables.Action.ProcessTemplate.ConsumingActionName)
            ? null
            : deploymentAction.Properties[SpecialVariables.Action.ProcessTemplate.ConsumingActionName].Value;
    }

    /// <summary>
    /// Throws InvalidOperationException naming the action when the slug property is absent; a
    /// present key is returned with its value as stored.
    /// </summary>
    public static string GetOriginatingProcessTemplateSlug(this DeploymentAction deploymentAction)
    {
        if (!deploymentAction.Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug,
                out var slug))
        {
            throw new InvalidOperationException(
                $"The deployment action '{deploymentAction.Name}' does not have an originating process template slug.");
        }

        return slug.Value!;
    }

    /// <summary>
    /// Same contract as the slug getter, but for the originating process template version.
    /// </summary>
    public static string GetOriginatingProcessTemplateVersion(this DeploymentAction deploymentAction)
    {
        if (!deploymentAction.Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion,
                out var version))
        {
            throw new InvalidOperationException(
                $"The deployment action '{deploymentAction.Name}' does not have an originating process template version.");
        }

        return version.Value!;
    }
}
