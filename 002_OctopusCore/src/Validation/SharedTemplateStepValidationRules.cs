/*
 * Builds FluentValidation rules for deployment steps and their actions, where target tags and
 * worker pools must be given as parameters rather than fixed values. ConfigureStepRules registers
 * step-level checks on a caller-supplied InlineValidator and attaches ConfigureActionRules to
 * every action through ChildRules, so action rules run once per action. The action rules combine
 * rules added by injected validators, step package input checks, package, script and git source
 * rules, worker pool and container consistency, mutually exclusive filters, and required
 * properties for each action type. Static name lists and helpers that read the RunOnServer,
 * ScriptSource and git source properties decide which rules apply. Registering rules does no
 * validation; the conditions run only when the validator is executed, and one of them blocks on
 * the step package registry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Resources;
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Validation;

public class SharedTemplateStepValidationRules
{
    /// <summary>
    /// Used only by the step-level target tag rule, to look up whether a step package action needs
    /// a target tag.
    /// </summary>
    private readonly IStepPackageRegistry stepPackageRegistry;
    /// <summary>
    /// Handed to DeploymentActionExtensibilityValidator so each registered validator can add its
    /// own rules for every action.
    /// </summary>
    private readonly IEnumerable<IDeploymentActionValidator> deploymentActionValidators;
    private readonly IStepPackageInputsValidator stepPackageValidator;
    /// <summary>
    /// Passed on to GitDependencyRules when action rules are configured.
    /// </summary>
    private readonly IReadOnlyDocumentStore<PlatformHubGitCredential, string> gitCredentialDocumentStore;

    /// <summary>
    /// A step whose actions include any of these types must set the TargetRoles property; checked
    /// with a linear Contains on each step validation. The comparison is ordinal and
    /// case-sensitive, so action type names must match exactly.
    /// </summary>
    internal static readonly string[] ActionsRequiringTargetRole =
    [
        // Custom ApiActionHandler Action Types, hard coded, as the priority wants removing target tags by default.
        SpecialVariables.Action.Package.ActionTypeName,
        SpecialVariables.Action.HealthCheck.ActionTypeName,
        SpecialVariables.Action.Iis.ActionTypeName,
        SpecialVariables.Action.WindowsService.ActionTypeName,
        SpecialVariables.Action.Certificate.ActionTypeName,
        SpecialVariables.Action.Tomcat.DeployActionTypeName,
        SpecialVariables.Action.Tomcat.StateActionTypeName,
        SpecialVariables.Action.WildFly.DeployActionTypeName,
        SpecialVariables.Action.WildFly.StateActionTypeName,
        SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName,
        SpecialVariables.Action.WildFly.CertificateActionTypeName,
        SpecialVariables.Action.JavaKeystore.CertificateActionTypeName,
        "Octopus.AzureAppService",

        // Custom DeploymentActionHandler Action Types, hard coded, as the priority wants removing target tags by default.
        SpecialVariables.Action.Kubernetes.DeployContainersActionTypeName,
        SpecialVariables.Action.Kubernetes.DeployRawYamlActionTypeName,
        SpecialVariables.Action.Kubernetes.HelmChartUpgradeActionTypeName,
        SpecialVariables.Action.Kubernetes.DeployWithKustomizeActionTypeName,
        SpecialVariables.Action.Kubernetes.RunKubectlScriptActionTypeName,
        SpecialVariables.Action.Kubernetes.DeployConfigMapActionTypeName,
        SpecialVariables.Action.Kubernetes.DeployServiceActionTypeName,
        SpecialVariables.Action.Kubernetes.DeployIngressActionTypeName,
        SpecialVariables.Action.Kubernetes.DeploySecretActionTypeName,
        SpecialVariables.Action.Docker.ActionTypeNameForRun,
        SpecialVariables.Action.Docker.ActionTypeNameForStop,
        SpecialVariables.Action.Docker.ActionTypeNameForNetwork,
        SpecialVariables.Action.JavaArchive.DeployActionTypeName,
        SpecialVariables.Action.Nginx.ActionTypeName,
        SpecialVariables.Action.Package.TransferPackageActionTypeName,
        SpecialVariables.Action.Vhd.ActionTypeName
    ];

    /// <summary>
    /// An action of one of these types counts as needing a worker in ActionRequiresWorker even when
    /// RunOnServer is absent, so it must supply a worker pool variable. "Octopus.AzureAppService"
    /// is also in ActionsRequiringTargetRole, so such a step needs both a target tag and a worker
    /// pool variable.
    /// </summary>
    internal static readonly string[] ActionsRequiringWorkerPoolVariable =
    [
        // ApiActionHandler Action Types
        SpecialVariables.Action.Terraform.ApplyActionTypeName,
        SpecialVariables.Action.Terraform.PlanActionTypeName,
        SpecialVariables.Action.Terraform.DestroyActionTypeName,
        SpecialVariables.Action.Terraform.PlanDestroyActionTypeName,

        // Land of Hard Coding
        "Octopus.AwsRunCloudFormation",
        "Octopus.AwsDeleteCloudFormation",
        "Octopus.AwsApplyCloudFormationChangeSet",
        "Octopus.AwsRunScript",
        "Octopus.AzurePowerShell",
        "Octopus.AzureResourceGroup",
        "Octopus.AzureServiceFabricApp",
        "Octopus.AzureServiceFabricPowerShell",
        "Octopus.AzureWebApp",
        "Octopus.AzureAppService",
        SpecialVariables.Action.GoogleCloud.ActionTypeName
    ];

    /// <summary>
    /// Consulted only by the step-level target tag rule: an action of this type with no Azure
    /// AccountId property makes the step require a target tag.
    /// </summary>
    internal static readonly string[] ActionsRequiringTargetRoleIfAccountPropertyIsMissing =
    [
        // Needed to target a deployment account, otherwise deploys to all accounts
        "Octopus.AzureWebApp"
    ];

    /// <summary>
    /// Same pattern as the account list, keyed on a missing ServiceFabric ConnectionEndpoint
    /// property instead.
    /// </summary>
    internal static readonly string[] ActionsRequiringTargetRoleIfConnectionEndpointPropertyMissing =
    [
        "Octopus.AzureServiceFabricApp",
        "Octopus.AzureServiceFabricPowerShell"
    ];

    /// <summary>
    /// Case-insensitive, unlike the arrays above, and checked first in ActionRequiresWorker so
    /// these types never require a worker pool even when RunOnServer is "true".
    /// </summary>
    internal static readonly HashSet<string> ServerOnlyNoWorkerPoolActionTypes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Octopus.JiraIntegration.ServiceDeskAction"
        };

    /// <summary>
    /// The next four messages belong to the container rules in ConfigureActionRules: the first pair
    /// when the action has neither a pool id nor a pool variable, the second pair when RunOnServer
    /// is explicitly false.
    /// </summary>
    internal const string WorkerPoolMissingForImage =
        "An action can't have a worker container image when there is no worker pool id or no worker pool variable";

    internal const string WorkerPoolMissingForFeedId =
        "An action can't have a worker container feed id when there is no worker pool id or no worker pool variable";

    internal const string RunOnServerFalseForImage =
        "A step can't have a worker container image when the execution location is a deployment target (when property Octopus.Action.RunOnServer set to false)";

    internal const string RunOnServerFalseForFeedId =
        "A step can't have a worker container feed id when the execution location is a deployment target (when property Octopus.Action.RunOnServer set to false)";

    /// <summary>
    /// The feed-id and image messages are paired with the opposite check: this one is used when an
    /// image is set without a feed, git URL or Dockerfile, the next when a feed is set without an
    /// image.
    /// </summary>
    internal const string WorkerContainerFeedIdMissing =
        "A step that is configured to run inside a container, must have a container feed id if there is a container image";

    internal const string WorkerContainerImageMissing =
        "A step that is configured to run inside a container, must have a container image if there is a container feed id";

    /// <summary>
    /// Matches any text containing "#{", at least one character, then "}", so "#{Repo.Url}" and
    /// "x#{a}y" both match; used by IsValidUrlOrVariable to accept variable expressions in place of
    /// URLs.
    /// </summary>
    internal static readonly Regex VariablesRegex = new Regex(@"#{.+}", RegexOptions.Compiled);

    //Backslash is a special case, because it doubles as a path separator, and IIS throws an exception on app pools with backslashes.
    private static readonly char[] AppPoolInvalidCharacters = @"\/""|<>:*?][+=;,".ToCharArray();
    /// <summary>
    /// Shared by the web site name and parent web site name checks for websites, web applications
    /// and virtual directories.
    /// </summary>
    private static readonly char[] SiteNameInvalidCharacters = @"\/?;:@&=+$,|""<>".ToCharArray();

    /// <summary>
    /// Built once when the type initialises, by joining the character list with ", "; the {0}
    /// placeholder is filled with the action name by string.Format in each rule.
    /// </summary>
    private static readonly string ApplicationPoolErrorMessageTemplate = "IIS application pool name in step '{0}' cannot contain any of these characters " +
                                                                         string.Join(", ", AppPoolInvalidCharacters);

    private static readonly string SiteNameErrorMessageTemplate = "The IIS web site name in step '{0}' cannot contain any of these characters " +
                                                                  string.Join(", ", SiteNameInvalidCharacters);

    private static readonly string ParentSiteNameErrorMessageTemplate = "The Parent web site name in step '{0}' cannot contain any of these characters " +
                                                                        string.Join(", ", SiteNameInvalidCharacters);

    /// <summary>
    /// Uses the default ordinal, case-sensitive string comparer; ActionRequiresPrimaryPackageOnly
    /// reads it, and that selects both the primary-package requirement and the ban on named package
    /// references.
    /// </summary>
    internal static readonly ISet<string> ActionsRequiringPrimaryPackageOnly = new HashSet<string>
    {
        // IDeploymentActionValidator Action Types
        SpecialVariables.Action.Package.TransferPackageActionTypeName,

        // Land of Hard Coding
        SpecialVariables.Action.Package.ActionTypeName,
        SpecialVariables.Action.Iis.ActionTypeName,
        "Octopus.AzureWebApp",
        "Octopus.AzureAppService",
        "Octopus.AzureServiceFabricApp",
        SpecialVariables.Action.Docker.ActionTypeNameForRun,
        SpecialVariables.Action.Docker.ActionTypeNameForCompose,
        SpecialVariables.Action.JavaArchive.DeployActionTypeName,
        SpecialVariables.Action.Tomcat.DeployActionTypeName,
        SpecialVariables.Action.WildFly.DeployActionTypeName,
        SpecialVariables.Action.Nginx.ActionTypeName
    };

    /// <summary>
    /// Only stores dependencies; no rule exists until ConfigureStepRules is called on a validator.
    /// </summary>
    public SharedTemplateStepValidationRules(
        IStepPackageRegistry stepPackageRegistry,
        IEnumerable<IDeploymentActionValidator> deploymentActionValidators,
        IStepPackageInputsValidator stepPackageValidator,
        IReadOnlyDocumentStore<PlatformHubGitCredential, string> gitCredentialDocumentStore)
    {
        this.stepPackageRegistry = stepPackageRegistry;
        this.deploymentActionValidators = deploymentActionValidators;
        this.stepPackageValidator = stepPackageValidator;
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
    }

    /// <summary>
    /// Adds rules to the given validator rather than returning one, so the caller owns the
    /// validator and may add other rules before or after.
    /// </summary>
    public void ConfigureStepRules(InlineValidator<DeploymentStep> stepValidator)
    {
        // NotEmpty fails for a null or empty collection; the step name is read lazily when the
        // message is built.
        stepValidator
            .RuleFor(p => p.Actions)
            .NotEmpty()
            .WithMessage(p => "The step " + p.Name + " does not have any actions.");

        // Each action is validated by the rules ConfigureActionRules registers, with failures
        // reported under the Actions collection index.
        stepValidator.RuleForEach(p => p.Actions).ChildRules(ConfigureActionRules);

        // Only a step whose condition is Variable must carry the condition expression property;
        // other conditions skip this rule.
        stepValidator
            .RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Step.ConditionVariableExpression,
                "Please add a variable expression for your variable run condition.")
            .When(p => p.Condition == DeploymentStepCondition.Variable);

        // Iterates the step properties but keeps only the TargetRoles entry, then checks its value
        // for pipe characters under the display name "Target Role".
        stepValidator
            .RuleForEach(p => p.Properties)
            .Where(p => p.Key == SpecialVariables.Action.TargetRoles)
            .ChildRules(
                p => p.RuleFor(pair => pair.Value.Value)
                    .Configure(rule => rule.SetDisplayName("Target Role"))
                    .MustNotContainPipeCharacters());

        // Requires a target tag when any action comes from a step package whose definition
        // declares RequiresTargetRole; ordinary actions return false here and are handled by the
        // later rules.
        stepValidator
            .RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.TargetRoles,
                step => "Please select a target tag parameter that '" + step.Name +
                        "' step will apply to.")
            .When(step => step.Actions.Any(
                action =>
                {
                    // Step package ids and versions are read with the null-forgiving operator, so
                    // this branch relies on IsFromStepPackage meaning both are set.
                    if (action.IsFromStepPackage())
                    {
                        // The registry call is asynchronous but the When predicate is synchronous,
                        // so it blocks with GetAwaiter().GetResult() and no cancellation; each
                        // step package action costs one registry lookup per validation run.
                        var stepPackageResult = stepPackageRegistry.GetStepPackages(
                                new[]
                                {
                                    StepPackageIdentifier.Create(action.StepPackageId!, action.StepPackageVersion!)
                                },
                                CancellationToken.None)
                            .GetAwaiter().GetResult();

                        // One identifier is requested, so Single() expects exactly one entry back
                        // and throws for zero or several.
                        var result = stepPackageResult.Single();
                        var stepPackage = result.StepPackage;
                        // The property pattern is false when StepPackage is null as well as when
                        // RequiresTargetRole is false.
                        return stepPackage is
                               {
                                   RequiresTargetRole: true
                               };
                    }

                    return false;
                }));

        // Any step package action in the step forces the step's package requirement to
        // AfterPackageAcquisition; every other value fails with the fixed message.
        stepValidator
            .RuleFor(p => p.PackageRequirement)
            .Must(requirement => requirement == DeploymentStepPackageRequirement.AfterPackageAcquisition)
            .When(step => step.Actions.Any(action => action.IsFromStepPackage()))
            .WithMessage("This step can only run after package acquisition has been completed. " +
                         "The only supported option is 'After package acquisition'.");

        /* Save dealing with the below action types while they're english built in steps */
        stepValidator
            .RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.TargetRoles,
                step => "Please select a target tag parameter that '" + step.Name +
                        "' step will apply to.")
            .When(step => step.Actions.Any(a => ActionsRequiringTargetRole.Contains(a.ActionType))
                          || step.Actions.Any(
                              a => ActionsRequiringTargetRoleIfAccountPropertyIsMissing.Contains(a.ActionType)
                                   && !a.Properties.ContainsKey(SpecialVariables.Action.Azure.AccountId)
                                   || ActionsRequiringTargetRoleIfConnectionEndpointPropertyMissing.Contains(a.ActionType)
                                   && !a.Properties.ContainsKey(SpecialVariables.Action.ServiceFabric.ConnectionEndpoint)));

        // We want to make sure if they've configured the step to virtually require the role but not actually any actions require it
        // it isn't validated. This happens when you copy a step as we create a step with all the roles set.
        stepValidator
            .RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.TargetRoles,
                step => "Please select a target tag parameter that '" + step.Name +
                        "' step will apply to.")
            .When(step =>
                step.Actions
                    .Where(action => action.ActionType == SpecialVariables.Action.Script.ActionTypeName)
                    .Any(
                        action => !action.Properties.TryGetValue(
                                      SpecialVariables.Action.RunOnServer,
                                      out var runOnServerValue
                                  )
                                  ||
                                  !runOnServerValue.Value.Equals(
                                      true.ToString(),
                                      StringComparison.OrdinalIgnoreCase
                                  )
                    ));
    }

    /// <summary>
    /// Registers every per-action rule; FluentValidation evaluates them in registration order, and
    /// each When condition is checked per action at validation time.
    /// </summary>
    void ConfigureActionRules(InlineValidator<DeploymentAction> validator)
    {
        // Projects the action into a context whose property dictionary holds only the raw string
        // values, so the injected validators see type, properties, packages and git dependencies
        // without the DeploymentAction type.
        validator.RuleFor(a => new DeploymentActionValidationContext(
                a.ActionType,
                a.Properties.ToDictionary(x => x.Key, x => x.Value.Value),
                a.Packages.ToImmutableList(),
                a.GitDependencies.ToImmutableList())
            )
            .SetValidator(new DeploymentActionExtensibilityValidator(deploymentActionValidators));

        // Step package input validation is delegated to a shared helper with the injected inputs
        // validator.
        StepPackageInputsValidatorHelpers.ValidateStepPackageInputs(validator, stepPackageValidator);
        validator.RuleFor(p => p.Id).NotNull();
        validator.RuleFor(a => a.ActionType).NotEmpty();
        // The lambdas are turned into expression trees, which lets the generic helpers below serve
        // any type that exposes the same members.
        PackageRules(validator, p => p.Packages);
        ScriptActionRules(validator, p => p.Properties, p => p.Packages, p => p.IsScriptAction());
        // Git source rules share the script-action predicate so the script file name requirement
        // applies only to script actions.
        GitDependencyRules(validator, p => p.Properties, p => p.GitDependencies, p => p.IsScriptAction(), gitCredentialDocumentStore);

        // Whenever ActionRequiresWorker is true a worker pool variable must be given, even if a
        // fixed pool id is also present; the next rule then rejects that id.
        validator.RuleFor(p => p.WorkerPoolVariable)
            .Must(v => !string.IsNullOrWhiteSpace(v))
            .When(ActionRequiresWorker)
            .WithMessage("A step must specify a worker pool parameter");

        // Only one of pool id and pool variable may be set: when the variable is non-blank and a
        // worker is needed, WorkerPoolIdOrName must be null.
        validator.RuleFor(p => p.WorkerPoolIdOrName)
            .Must(v => v == null)
            .When(a => !string.IsNullOrWhiteSpace(a.WorkerPoolVariable) && ActionRequiresWorker(a))
            .WithMessage("A step can't have both a worker pool id and a worker pool parameter");

        // Both lists being non-empty fails; either or both empty passes. The lambda parameter is
        // unused because the lists are read from the action.
        validator.RuleFor(a => a.Environments)
            .Must((deploymentAction, environments) =>
                !deploymentAction.Environments.Any() || !deploymentAction.ExcludedEnvironments.Any())
            .WithMessage(
                "You cannot both conditionally include and exclude environments for a deployment step.");

        // IsNullOrEmpty treats whitespace as a value here, so "  " in both variables fails, unlike
        // the IsNullOrWhiteSpace checks used for worker pools.
        validator.RuleFor(a => a.EnvironmentsVariable)
            .Must((deploymentAction, environmentsVariable) =>
                deploymentAction.EnvironmentsVariable.IsNullOrEmpty() ||
                deploymentAction.ExcludedEnvironmentsVariable.IsNullOrEmpty())
            .WithMessage(
                "You cannot both conditionally include and exclude environments variables for a deployment step.");

        // Covers the cross case the two rules above miss: Environments = [e1] with
        // EnvironmentsVariable = "#{Envs}" passes both, but fails here because a list and a
        // variable are both set.
        validator
            .RuleFor(a => a)
            .Custom((action, context) =>
            {
                var envEitherList = action.Environments.Any() || action.ExcludedEnvironments.Any();
                var envEitherVariable = !action.EnvironmentsVariable.IsNullOrEmpty() ||
                                        !action.ExcludedEnvironmentsVariable.IsNullOrEmpty();
                if (envEitherList && envEitherVariable)
                {
                    context.AddFailure(
                        "You cannot specify included or excluded environments and an environment variable option at the same time for a deployment step.");
                }
            });

        // Channels and tenant tags follow the same rule: a fixed list and its variable form cannot
        // both be set.
        validator.RuleFor(a => a)
            .Must(a => !a.Channels.Any() || a.ChannelsVariable.IsNullOrEmpty())
            .WithMessage(
                "You cannot specify both channels and channels variable option at the same time for a deployment step.");

        validator.RuleFor(a => a)
            .Must(a => !a.TenantTags.Any() || a.TenantTagsVariable.IsNullOrEmpty())
            .WithMessage(
                "You cannot specify both tenant tags and tenant tags variable option at the same time for a deployment step.");

        // ActionIsNotRunningOnWorker is true only when RunOnServer is explicitly "false", so an
        // action without RunOnServer never reaches this rule or the feed rule below.
        validator.RuleFor(p => p.Container.Image)
            .Must(string.IsNullOrWhiteSpace)
            .When(ActionIsNotRunningOnWorker)
            .WithMessage(RunOnServerFalseForImage);

        validator.RuleFor(p => p.Container.FeedIdOrName)
            .Must(f => f == null)
            .When(ActionIsNotRunningOnWorker)
            .WithMessage(RunOnServerFalseForFeedId);

        // With RunOnServer "false" these two rules add a second message when neither a pool id nor
        // a pool variable is set, so such an action with an image reports both failures.
        validator.RuleFor(p => p.Container.Image)
            .Must(string.IsNullOrWhiteSpace)
            .When(a => string.IsNullOrWhiteSpace(a.WorkerPoolIdOrName?.Value)
                       && string.IsNullOrWhiteSpace(a.WorkerPoolVariable) && ActionIsNotRunningOnWorker(a))
            .WithMessage(WorkerPoolMissingForImage);

        validator.RuleFor(p => p.Container.FeedIdOrName)
            .Must(f => f == null)
            .When(a => string.IsNullOrWhiteSpace(a.WorkerPoolIdOrName?.Value)
                       && string.IsNullOrWhiteSpace(a.WorkerPoolVariable) && ActionIsNotRunningOnWorker(a))
            .WithMessage(WorkerPoolMissingForFeedId);

        // A feed without an image fails; an empty or whitespace image with any non-null
        // FeedIdOrName is enough to trigger it.
        validator.RuleFor(p => p.Container.FeedIdOrName)
            .Must(f => f == null)
            .When(a => string.IsNullOrWhiteSpace(a.Container.Image))
            .WithMessage(WorkerContainerImageMissing);

        // An image needs some source: a feed, a git URL or a Dockerfile; with all three null the
        // image must be blank.
        validator.RuleFor(p => p.Container.Image)
            .Must(string.IsNullOrWhiteSpace)
            .When(
                a => a.Container.FeedIdOrName == null && a.Container.GitUrl == null && a.Container.Dockerfile == null)
            .WithMessage(WorkerContainerFeedIdMissing);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.ConditionVariableExpression,
                "Please add a variable expression for your variable run condition.")
            .When(p => p.Condition == DeploymentActionCondition.Variable);

        // Cascade Stop ensures that when the bindings cannot be deserialized the non-empty check
        // is skipped, so only the parse error, with its exception text, is reported.
        validator.RuleFor(p => p.Properties)
            .Cascade(CascadeMode.Stop)
            .MustHaveDeserializableSetProperty(SpecialVariables.Action.Iis.WebSite.Bindings,
                "IIS bindings (" + SpecialVariables.Action.Iis.WebSite.Bindings + ") are invalid: {ExceptionMessage}")
            .MustHaveNonEmptySetProperty(SpecialVariables.Action.Iis.WebSite.Bindings,
                "Please add at least one IIS binding")
            .When(a => a.IsIisWebsiteDeploymentType());

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Iis.WebSite.WebSiteName,
                "Please enter an IIS web site name")
            .When(a => a.IsIisWebsiteDeploymentType());

        // The true argument and the message factory pass through to the extension; the message
        // names the offending action via the shared template.
        validator.RuleFor(a => a.Properties)
            .PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.WebSite.WebSiteName,
                SiteNameInvalidCharacters, true, a => string.Format(SiteNameErrorMessageTemplate, a.Name))
            .When(a => a.IsIisWebsiteDeploymentType());

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Iis.WebSite.ApplicationPoolName,
                "Please enter an IIS application pool name")
            .When(a => a.IsIisWebsiteDeploymentType());

        validator.RuleFor(a => a.Properties)
            .PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.WebSite.ApplicationPoolName,
                AppPoolInvalidCharacters, true,
                a => string.Format(ApplicationPoolErrorMessageTemplate, a.Name))
            .When(a => a.IsIisWebsiteDeploymentType());

        // At least one of anonymous, basic or Windows authentication must be true for an IIS
        // website deployment.
        validator.RuleFor(a => a.Properties)
            .MustHaveTrueForAtLeastOneOfTheseProperties(
                new[]
                {
                    SpecialVariables.Action.Iis.WebSite.EnableAnonymousAuthentication,
                    SpecialVariables.Action.Iis.WebSite.EnableBasicAuthentication,
                    SpecialVariables.Action.Iis.WebSite.EnableWindowsAuthentication
                },
                "Please enable at least one of the IIS authentication options")
            .When(a => a.IsIisWebsiteDeploymentType());

        // Web application deployments repeat the website checks against their own property keys,
        // and add a virtual path requirement.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Iis.WebApplication.WebSiteName,
                "Please enter a Parent Web Site name")
            .When(a => a.IsWebApplicationDeploymentType());

        validator.RuleFor(a => a.Properties)
            .PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.WebApplication.WebSiteName,
                SiteNameInvalidCharacters, true, a => string.Format(ParentSiteNameErrorMessageTemplate, a.Name))
            .When(a => a.IsWebApplicationDeploymentType());

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Iis.WebApplication.VirtualPath,
                "Please enter an IIS virtual path")
            .When(a => a.IsWebApplicationDeploymentType());

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Iis.WebApplication.ApplicationPoolName,
                "Please enter an IIS application pool name")
            .When(a => a.IsWebApplicationDeploymentType());

        validator.RuleFor(a => a.Properties)
            .PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.WebApplication.ApplicationPoolName,
                AppPoolInvalidCharacters, true,
                a => string.Format(ApplicationPoolErrorMessageTemplate, a.Name))
            .When(a => a.IsWebApplicationDeploymentType());

        // Virtual directory deployments check the parent site name and virtual path but not an
        // application pool.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Iis.VirtualDirectory.WebSiteName,
                "Please enter a Parent Web Site name")
            .When(a => a.IsVirtualDirectoryDeploymentType());

        validator.RuleFor(a => a.Properties)
            .PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.VirtualDirectory.WebSiteName,
                SiteNameInvalidCharacters, true, a => string.Format(ParentSiteNameErrorMessageTemplate, a.Name))
            .When(a => a.IsVirtualDirectoryDeploymentType());

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Iis.VirtualDirectory.VirtualPath,
                "Please enter an IIS virtual path")
            .When(a => a.IsVirtualDirectoryDeploymentType());

        // The recipient address is required only when no team ids are given: ToTeamIds missing or
        // present with an empty value; for example ToTeamIds = "teams-1" removes the need for To.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.Email.To,
                "Please provide an email address to which the message will be sent.")
            .When(a => a.ActionType == SpecialVariables.Action.Email.ActionTypeName &&
                       (!a.Properties.ContainsKey(SpecialVariables.Action.Email.ToTeamIds) ||
                        a.Properties.ContainsKey(SpecialVariables.Action.Email.ToTeamIds) &&
                        string.IsNullOrEmpty(a.Properties[SpecialVariables.Action.Email.ToTeamIds].Value)));

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.Email.Subject,
                "Please provide an email subject.")
            .When(a => a.ActionType == SpecialVariables.Action.Email.ActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.Manual.Instructions,
                "Please provide instructions to display during the step.")
            .When(a => a.ActionType == SpecialVariables.Action.Manual.ActionTypeName);

        // Action types in ActionsRequiringPrimaryPackageOnly must select a primary package and,
        // two rules below, must not carry named package references.
        validator.RuleFor(p => p.Packages)
            .MustHavePrimaryPackage("Please select a package")
            .When(ActionRequiresPrimaryPackageOnly);

        // Runs for every action, whatever its type.
        validator.RuleFor(p => p.Packages)
            .MustHaveValidPackageProperties();

        validator.RuleFor(p => p.Packages)
            .MustNotHaveNamedPackages("This deployment step does not support named package references")
            .When(ActionRequiresPrimaryPackageOnly);

        // The inner rule is registered only under this When, so it runs just for actions that have
        // at least one package in deferred selection mode.
        validator.When(a => a.Packages
                .Any(p => IsDeferredSelectionMode(p.Properties)),
            () =>
            {
                // Every deferred package must have a non-blank PackageParameterName; failures are
                // reported under the name "PackageParameter" instead of "Packages".
                validator.RuleFor(a => a.Packages)
                    .Must(packages => packages
                        .Where(p => IsDeferredSelectionMode(p.Properties))
                        .All(p => p.Properties.TryGetValue("PackageParameterName", out var paramName) &&
                                  !string.IsNullOrWhiteSpace(paramName)))
                    .WithMessage("Please select a package parameter for the package")
                    .OverridePropertyName("PackageParameter");
            });

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.Package.TransferPath,
                "Please provide a path that the package will be moved to.")
            .When(a => a.ActionType == SpecialVariables.Action.Package.TransferPackageActionTypeName);

        // Deploy and state actions for Tomcat both need controller URL, user and password; the
        // state action also needs the deploy name.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Tomcat.Controller,
                "Please provide the URL of the Tomcat Manager.")
            .When(a => a.ActionType == SpecialVariables.Action.Tomcat.DeployActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Tomcat.User,
                "Please provide the Tomcat Manager username.")
            .When(a => a.ActionType == SpecialVariables.Action.Tomcat.DeployActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Tomcat.Password,
                "Please provide the Tomcat Manager password.")
            .When(a => a.ActionType == SpecialVariables.Action.Tomcat.DeployActionTypeName);


        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Tomcat.Controller,
                "Please provide the URL of the Tomcat Manager.")
            .When(a => a.ActionType == SpecialVariables.Action.Tomcat.StateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Tomcat.User,
                "Please provide the Tomcat Manager username.")
            .When(a => a.ActionType == SpecialVariables.Action.Tomcat.StateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Tomcat.Password,
                "Please provide the Tomcat Manager password.")
            .When(a => a.ActionType == SpecialVariables.Action.Tomcat.StateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.Tomcat.DeployName,
                "Please provide the context of the application to start or stop.")
            .When(a => a.ActionType == SpecialVariables.Action.Tomcat.StateActionTypeName);


        // The WildFly deploy, state and certificate action types all require controller, port and
        // protocol properties.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Controller,
                "Please provide the hostname or IP address of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.DeployActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Port,
                "Please provide the management port of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.DeployActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Protocol,
                "Please provide the management protocol of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.DeployActionTypeName);

        // Passes when the deploy name is missing or blank, contains "#{", or has a file extension:
        // "app.war" and "#{Name}" pass, "app" fails. A missing key makes the first test true, so
        // deployName.Value is never read when it is null.
        validator
            .RuleFor(a => a.Properties)
            .Must(p => string.IsNullOrWhiteSpace(
                           p.TryGetValue(SpecialVariables.Action.WildFly.DeployName, out var deployName)
                               ? deployName.Value
                               : string.Empty)
                       // Skip validation if the name has a variable, because we have no way of checking the value ahead of time.
                       || deployName.Value.Contains("#{")
                       || !string.IsNullOrWhiteSpace(Path.GetExtension(deployName.Value)))
            .WithMessage("The deployment name must have an extension like .war or .jar")
            .OverridePropertyName(SpecialVariables.Action.WildFly.DeployName)
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.DeployActionTypeName);


        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Controller,
                "Please provide the hostname or IP address of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.StateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Port,
                "Please provide the management port of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.StateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Protocol,
                "Please provide the management protocol of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.StateActionTypeName);

        // Unlike the deploy action, the state action requires the deploy name outright and does no
        // extension check.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.DeployName,
                "Please provide the name of the application to enbale or disable.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.StateActionTypeName);


        // Certificate deployment to Tomcat needs install location, certificate variable, HTTPS
        // port, SSL implementation and service name.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.TomcatDeployCertificate.CatalinaHome,
                "Please provide the location of the Tomcat installation.")
            .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.JavaKeystore.Variable,
                "Please provide the variable that holds the certificate information.")
            .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.TomcatDeployCertificate.Port,
                "Please provide the HTTPS port.")
            .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.TomcatDeployCertificate.Implementation,
                "Please provide the SSL implmentation.")
            .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.TomcatDeployCertificate.Service,
                "Please provide the service name.")
            .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);


        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Controller,
                "Please provide the hostname or IP address of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Port,
                "Please provide the management port of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(SpecialVariables.Action.WildFly.Protocol,
                "Please provide the management protocol of the application server controller.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName);

        // Server type drives the next three rules, which pick the keystore requirements from its
        // value.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.WildFly.ServerType,
                "Please provide the kind of WildFly server being deployed to.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName);

        // The server type's string form is compared case-insensitively; "DOMAIN" always requires a
        // keystore filename.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.JavaKeystore.KeystoreFilename,
                "Please provide the keystore name for the domain key.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName &&
                       a.Properties[SpecialVariables.Action.WildFly.ServerType]
                           ?.ToString()
                           .Equals("DOMAIN", StringComparison.OrdinalIgnoreCase) == true);

        // For a standalone server, DeployCertificate "FALSE" requires a keystore filename, while
        // "TRUE" (next rule) requires the certificate variable instead.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.JavaKeystore.KeystoreFilename,
                "Please provide the keystore name for the standalone key.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName &&
                       a.Properties[SpecialVariables.Action.WildFly.ServerType]
                           ?.ToString()
                           .Equals("STANDALONE", StringComparison.OrdinalIgnoreCase) == true &&
                       a.Properties[SpecialVariables.Action.WildFly.DeployCertificate]
                           ?.ToString()
                           .Equals("FALSE", StringComparison.OrdinalIgnoreCase) == true);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.JavaKeystore.Variable,
                "Please provide the variable that holds the certificate information.")
            .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName &&
                       a.Properties[SpecialVariables.Action.WildFly.ServerType]
                           ?.ToString()
                           .Equals("STANDALONE", StringComparison.OrdinalIgnoreCase) == true &&
                       a.Properties[SpecialVariables.Action.WildFly.DeployCertificate]
                           ?.ToString()
                           .Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true);


        // The Java keystore action always needs both the certificate variable and the destination
        // keystore filename.
        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.JavaKeystore.Variable,
                "Please provide the variable that holds the certificate information.")
            .When(a => a.ActionType == SpecialVariables.Action.JavaKeystore.CertificateActionTypeName);

        validator.RuleFor(p => p.Properties)
            .MustHaveProperty(
                SpecialVariables.Action.JavaKeystore.KeystoreFilename,
                "Please provide the destination filename for the keystore.")
            .When(a => a.ActionType == SpecialVariables.Action.JavaKeystore.CertificateActionTypeName);
    }

    /// <summary>
    /// Applies package-name and package-id uniqueness to any validated type; the first message of
    /// each pair is used for one duplicate and the second for several, with {0} receiving the
    /// duplicates.
    /// </summary>
    internal static void PackageRules<T>(AbstractValidator<T> validator,
        Expression<Func<T, PackageReferenceCollection?>> getPackages)
    {
        validator
            .RuleFor(getPackages)
            .MustHaveUniqueNamesIgnoreCase(
                "Package name {0} is already used by another package. Package names must be unique for the step",
                "Package names {0} are already used by others packages. Package names must be unique for the step")
            .MustHaveUniqueIds(
                "Package Reference ID {0} is already in use by another package-reference in this deployment action. Package Reference IDs must be unique. Leave the ID field empty to have it automatically assigned by the system",
                "Package Reference IDs {0} are already in use by another package-reference in this deployment action. Package Reference IDs must be unique. Leave the ID field empty to have it automatically assigned by the system");
    }

    /// <summary>
    /// Decides the script source from properties and enforces the matching shape: package scripts
    /// need a primary package and a file name but no body or syntax, inline scripts need a body and
    /// no package or file name.
    /// </summary>
    internal static void ScriptActionRules<T>(
        AbstractValidator<T> validator,
        Expression<Func<T, PropertiesDictionary>> getProperties,
        Expression<Func<T, PackageReferenceCollection?>> getPackages,
        Func<T, bool> isScriptAction)
    {
        // Compiled once per configuration so the predicates below can call it on every validated
        // instance.
        var getPropertiesFunc = getProperties.Compile();

        Func<T, bool> isScriptFromPackage = a => IsScriptFromPackage(getPropertiesFunc(a));
        // Anything not from a package or either git source counts as inline, including an action
        // with no ScriptSource property at all.
        Func<T, bool> isInlineScript = a => !IsScriptFromExternalGitRepository(getPropertiesFunc(a)) &&
                                            !IsScriptFromProjectGitRepository(getPropertiesFunc(a)) &&
                                            !IsScriptFromPackage(getPropertiesFunc(a));

        // Nested When blocks combine conditions: the package and inline rules apply only when
        // isScriptAction is also true.
        validator.When(isScriptAction, () =>
        {
            validator.When(isScriptFromPackage, () =>
            {
                validator.RuleFor(getProperties)
                    .MustNotHaveProperty(SpecialVariables.Action.Script.ScriptBody,
                        "Providing a script body is not valid for scripts from a package.");

                validator.RuleFor(getProperties)
                    .MustNotHaveProperty(SpecialVariables.Action.Script.Syntax,
                        "Providing a script syntax is not valid for scripts from a package.");

                validator.RuleFor(getPackages)
                    .MustHavePrimaryPackage(
                        "'Package' was selected as the script-source but a primary package was not selected.");

                validator.RuleFor(getProperties)
                    .MustHaveProperty(
                        SpecialVariables.Action.Script.ScriptFileName,
                        "Please provide a script file name.");
            });

            validator.When(isInlineScript, () =>
            {
                validator.RuleFor(getProperties)
                    .MustHaveProperty(
                        SpecialVariables.Action.Script.ScriptBody,
                        "Please provide the script body to run.");

                validator.RuleFor(getPackages)
                    .MustNotHavePrimaryPackage(
                        "Providing a package is not valid for inline scripts.");

                validator.RuleFor(getProperties)
                    .MustNotHaveProperty(
                        SpecialVariables.Action.Script.ScriptFileName,
                        "Providing a script file name is not valid for inline scripts.");
            });
        });

        // Registered outside the script conditions, so package name characters are checked for
        // every instance.
        validator.RuleFor(getPackages)
            .MustHaveValidDeploymentProcessComponentNames()
            .WithMessage(
                "Package name '{PackageName}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes.");
    }

    /// <summary>
    /// For scripts from an external or project git repository, requires a file name on script
    /// actions and forbids script body and syntax on any instance.
    /// </summary>
    internal static void GitDependencyRules<T>(
        AbstractValidator<T> validator,
        Expression<Func<T, PropertiesDictionary>> getProperties,
        Expression<Func<T, IEnumerable<GitDependency>>> getGitDependency,
        Func<T, bool> isScriptAction,
        IReadOnlyDocumentStore<PlatformHubGitCredential, string> gitCredentialDocumentStore)
    {
        var getGitDependencyFunc = getGitDependency.Compile();
        var getPropertiesFunc = getProperties.Compile();
        // These predicates are built over the compiled accessors so each call reads the git
        // dependencies of the instance being validated.
        Func<T, GitDependency> getPrimaryGitReferenceProvided = a => getGitDependencyFunc(a).GetPrimaryGitDependency();

        Func<T, bool> isPrimaryGitReferenceProvided = a => getGitDependencyFunc(a).HasPrimaryGitDependency();

        Func<T, bool> libraryGitCredentialUsed = a => getPrimaryGitReferenceProvided(a).GitCredentialType == GitCredentialType.Library;
        Func<T, bool> anonymousGitCredentialUsed = a => getPrimaryGitReferenceProvided(a).GitCredentialType == GitCredentialType.Anonymous;

        validator.When(a => IsScriptFromExternalGitRepository(getPropertiesFunc(a)) || IsScriptFromProjectGitRepository(getPropertiesFunc(a)), () =>
        {
            validator.RuleFor(getProperties)
                .MustHaveProperty(
                    SpecialVariables.Action.Script.ScriptFileName,
                    "Please provide a script file name.")
                .When(isScriptAction);

            // Unlike the file name rule, the body and syntax bans carry no isScriptAction
            // condition.
            validator.RuleFor(getProperties)
                .MustNotHaveProperty(SpecialVariables.Action.Script.ScriptBody,
                    "Providing a script body is not valid for scripts from a git repository.");

            validator.RuleFor(getProperties)
                .MustNotHaveProperty(SpecialVariables.Action.Script.Syntax,
                    "Providing a script syntax is not valid for scripts from a git repository.");

            validator.When(isPrimaryGitReferenceProvided, () =>
            {
            });
        });
    }

    /// <summary>
    /// Returns true unless a library credential can be found and its repository restrictions reject
    /// the URI: a null id, a URI that is not absolute (such as "#{Repo.Url}") or an unknown
    /// credential all pass.
    /// </summary>
    internal static async Task<bool> CanUseLibraryGitCredentialForUri(GitCredentialId gitCredentialId, string uri,
        CancellationToken cancellationToken, IReadOnlyDocumentStore<PlatformHubGitCredential, string> gitCredentialDocumentStore)
    {
        if (gitCredentialId == null)
        {
            return true;
        }

        if (!Uri.TryCreate(uri, UriKind.Absolute, out var gitUri))
        {
            return true;
        }

        // The only asynchronous step; the lookup honours the caller's cancellation token.
        var gitCredential = await gitCredentialDocumentStore.GetOrNullAsync(gitCredentialId.Value, cancellationToken);
        if (gitCredential == null)
        {
            return true;
        }

        return gitCredential.RepositoryRestrictions.CanUseForRepository(gitUri);
    }

    /// <summary>
    /// True for a non-blank absolute URI or any text matching VariablesRegex; blank or null input
    /// is always false.
    /// </summary>
    internal static bool IsValidUrlOrVariable(string input)
    {
        if (!string.IsNullOrWhiteSpace(input) && (Uri.TryCreate(input, UriKind.Absolute, out _) ||
                                                  VariablesRegex.IsMatch(input)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Exact, case-sensitive match on "Package"; a missing ScriptSource is false.
    /// </summary>
    internal static bool IsScriptFromPackage(PropertiesDictionary properties)
    {
        return properties.ContainsKey(SpecialVariables.Action.Script.ScriptSource) &&
               properties[SpecialVariables.Action.Script.ScriptSource]?.Value == "Package";
    }

    /// <summary>
    /// A git script source with no Source property is treated as external, so "GitRepository" alone
    /// counts as external while Source "Project" does not.
    /// </summary>
    internal static bool IsScriptFromExternalGitRepository(PropertiesDictionary properties)
    {
        return properties.ContainsKey(SpecialVariables.Action.Script.ScriptSource) &&
               properties[SpecialVariables.Action.Script.ScriptSource].Value == "GitRepository" &&
               (!properties.ContainsKey(SpecialVariables.Action.GitRepository.Source) ||
                properties[SpecialVariables.Action.GitRepository.Source].Value == "External");
    }

    /// <summary>
    /// Needs both the git script source and an explicit Source of "Project"; this and the external
    /// check never both return true.
    /// </summary>
    internal static bool IsScriptFromProjectGitRepository(PropertiesDictionary properties)
    {
        return properties.ContainsKey(SpecialVariables.Action.Script.ScriptSource) &&
               properties[SpecialVariables.Action.Script.ScriptSource].Value == "GitRepository" &&
               properties.ContainsKey(SpecialVariables.Action.GitRepository.Source) &&
               properties[SpecialVariables.Action.GitRepository.Source].Value == "Project";
    }

    /// <summary>
    /// true.ToString() and false.ToString() give "True" and "False"; comparing ignoring case makes
    /// "false", "FALSE" and "False" all match, and a missing RunOnServer yields false.
    /// </summary>
    internal static bool ActionIsNotRunningOnWorker(DeploymentAction action)
    {
        return action.Properties.Any(p =>
            p.Key == SpecialVariables.Action.RunOnServer &&
            p.Value.Value.Equals(false.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Mirror of the check above for "true"; an action with no RunOnServer property is neither
    /// running on a worker nor explicitly not.
    /// </summary>
    internal static bool ActionIsRunningOnWorkerOrServer(DeploymentAction action)
    {
        return action.Properties.Any(p =>
            p.Key == SpecialVariables.Action.RunOnServer &&
            p.Value.Value.Equals(true.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: an "Octopus.AwsRunScript" action with no RunOnServer returns true through the list,
    /// while a server-only Jira action returns false even with RunOnServer "true".
    /// </summary>
    internal static bool ActionRequiresWorker(DeploymentAction action)
    {
        if (ServerOnlyNoWorkerPoolActionTypes.Contains(action.ActionType))
        {
            return false;
        }

        return ActionIsRunningOnWorkerOrServer(action) || ActionsRequiringWorkerPoolVariable.Contains(action.ActionType);
    }

    /// <summary>
    /// Null or empty action types return false before the case-sensitive set lookup.
    /// </summary>
    internal static bool ActionRequiresPrimaryPackageOnly(DeploymentAction action)
    {
        return !string.IsNullOrEmpty(action.ActionType) && ActionsRequiringPrimaryPackageOnly.Contains(action.ActionType);
    }

    /// <summary>
    /// Exact, case-sensitive match on "deferred"; any other value or a missing key is not deferred.
    /// </summary>
    internal static bool IsDeferredSelectionMode(IDictionary<string, string> properties)
    {
        return properties.TryGetValue("SelectionMode", out var selectionMode) && selectionMode == "deferred";
    }

    /// <summary>
    /// Carries no rules of its own; its constructor lets each injected validator register rules on
    /// it, in enumeration order, so all of them run against the same validation context.
    /// </summary>
    internal class DeploymentActionExtensibilityValidator : AbstractValidator<DeploymentActionValidationContext>
    {
        public DeploymentActionExtensibilityValidator(IEnumerable<IDeploymentActionValidator> actionValidators)
        {
            foreach (var validator in actionValidators)
            {
                validator.AddDeploymentValidationRule(this);
            }
        }
    }
}
