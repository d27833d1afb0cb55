/*
 * Checks a DeploymentAction against a fixed set of FluentValidation rules. The constructor
 * registers every rule once, and each later validation runs all of them against one action and
 * collects every failure. Plug-in IDeploymentActionValidator instances add their rules to a nested
 * validator, which sees a flattened copy of the action. Generic static helpers attach package,
 * retry, script and git rules to any AbstractValidator<T>, using expressions the caller supplies.
 * Most rules look up Properties by key and are switched on by ActionType, and a few rules query
 * feed or git credential stores while the validation runs.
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
using Newtonsoft.Json;
using NJsonSchema;
using NuGet.Versioning;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Serialization;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Validation
{
    /// <summary>
    /// The constructor registers every rule and no method adds rules afterwards, so one instance
    /// checks each action against the same rule set.
    /// </summary>
    public class DeploymentActionValidator : AbstractValidator<DeploymentAction>
    {
        /// <summary>
        /// The six container messages below are internal constants, so other code in the assembly
        /// can compare a failure with the exact text. Each one is attached to exactly one container
        /// rule in the constructor.
        /// </summary>
        internal const string WorkerPoolMissingForImage =
            "An action can't have a worker container image when there is no worker pool id or no worker pool variable";

        internal const string WorkerPoolMissingForFeedId =
            "An action can't have a worker container feed id when there is no worker pool id or no worker pool variable";

        internal const string RunOnServerFalseForImage =
            "A step can't have a worker container image when the execution location is a deployment target (when property Octopus.Action.RunOnServer set to false)";

        internal const string RunOnServerFalseForFeedId =
            "A step can't have a worker container feed id when the execution location is a deployment target (when property Octopus.Action.RunOnServer set to false)";

        internal const string WorkerContainerFeedIdMissing =
            "A step that is configured to run inside a container, must have a container feed id if there is a container image";

        internal const string WorkerContainerImageMissing =
            "A step that is configured to run inside a container, must have a container image if there is a container feed id";

        /// <summary>
        /// The pattern is unanchored, so it matches any string containing "#{" followed later by
        /// "}" with at least one character between them. For example, "#{Url}/path" matches and
        /// "#{}" does not. IsValidUrlOrVariable uses it to accept values that will only become URLs
        /// after variable substitution.
        /// </summary>
        internal static readonly Regex VariablesRegex = new("#{.+}", RegexOptions.Compiled);
        /// <summary>
        /// The same array both drives the reserved-character rules and builds
        /// ApplicationPoolErrorMessageTemplate, so the message lists exactly the characters the
        /// rule rejects.
        /// </summary>
        static readonly char[] AppPoolInvalidCharacters = "\\/\"|<>:*?][+=;,".ToCharArray();
        /// <summary>
        /// This array is shared by the web site name rule and both parent site name rules. Changing
        /// it alters all three checks and their messages together.
        /// </summary>
        static readonly char[] SiteNameInvalidCharacters = "\\/?;:@&=+$,|\"<>".ToCharArray();

        /// <summary>
        /// Static field initializers run in textual order, so the character arrays must stay
        /// declared above these templates. Otherwise string.Join would receive null while the type
        /// initializer runs. Placeholder {0} is filled with the step name when a rule fails.
        /// </summary>
        static readonly string ApplicationPoolErrorMessageTemplate = "IIS application pool name in step '{0}' cannot contain any of these characters " + string.Join(", ", AppPoolInvalidCharacters);

        static readonly string SiteNameErrorMessageTemplate = "The IIS web site name in step '{0}' cannot contain any of these characters " + string.Join(", ", SiteNameInvalidCharacters);

        static readonly string ParentSiteNameErrorMessageTemplate = "The Parent web site name in step '{0}' cannot contain any of these characters " + string.Join(", ", SiteNameInvalidCharacters);

        /// <summary>
        /// Action types in this set must carry a primary package and may not carry named package
        /// references (see ActionRequiresPrimaryPackageOnly). The default string comparer is used,
        /// so lookups are case-sensitive.
        /// </summary>
        internal static readonly ISet<string> ActionsRequiringPrimaryPackageOnly = new HashSet<string>(new[]
        {
            SpecialVariables.Action.Package.TransferPackageActionTypeName,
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
        });

        /// <summary>
        /// The plug-in validators are read once, inside ExternalValidationInterfaces while the
        /// constructor runs. Adding to the sequence later has no effect on this instance.
        /// </summary>
        readonly IEnumerable<IDeploymentActionValidator> deploymentActionValidators;
        /// <summary>
        /// MustNotBeOidcAuth reads this store each time a validation runs, so the result reflects
        /// the feeds stored at that moment.
        /// </summary>
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;

        /// <summary>
        /// Rules run in the order they are registered here, and failures from separate rules
        /// accumulate rather than stopping at the first. The git credential store and the OIDC skip
        /// flag are captured by rule lambdas and consulted only during validation.
        /// </summary>
        public DeploymentActionValidator(IEnumerable<IDeploymentActionValidator> deploymentActionValidators,
            IStepPackageInputsValidator stepPackageValidator,
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore,
            SkipKubernetesStepOidcAccountsValidation skipKubernetesStepOidcAccountsValidation)
        {
            // The field must be assigned before ExternalValidationInterfaces runs, because that
            // call builds the nested validator from it immediately.
            this.deploymentActionValidators = deploymentActionValidators;
            this.feedDocumentStore = feedDocumentStore;

            // Plug-in rules are registered before any built-in rule, so their failures come first
            // in the result.
            ExternalValidationInterfaces();

            // Hands the step package validator to an extension on this validator, which registers
            // its rules at this point in the order.
            this.ValidateStepPackageInputs(stepPackageValidator);

            RuleFor(p => p.Name)
                .MustBeAValidDeploymentProcessComponentName()
                .WithName("Action name");
            RuleFor(p => p.Slug)
                .MustBeAValidSlug();
            RuleFor(p => p.Id)
                .NotNull();
            RuleFor(a => a.ActionType)
                .NotEmpty();

            // The shared helpers receive this validator plus expressions that select members of
            // DeploymentAction, so the same rule code can serve other validated types with
            // different accessors.
            PackageRules(this, p => p.Packages);
            // Retry counts as disabled when the maximum-count property is absent or parses to
            // zero. In that case a minimum backoff property is rejected.
            AutoRetryRules(this, p => p.Properties, p => IsRetryDisabled(p.Properties));
            // Script rules apply only when IsScriptAction is true, and they split on the script
            // source property; the package-name check inside the helper applies to every action.
            ScriptActionRules(this, p => p.Properties, p => p.Packages, p => p.IsScriptAction());
            // Git rules engage when the script source points at a git repository. They can query
            // the credential store while validating.
            GitDependencyRules(this, p => p.Properties, p => p.GitDependencies, p => p.IsScriptAction(), gitCredentialDocumentStore);

            // The test is on the WorkerPoolIdOrName object being non-null, not on its Value. An id
            // object holding an empty value still forbids a worker pool variable.
            RuleFor(a => a.WorkerPoolVariable).Must(string.IsNullOrWhiteSpace)
                .When(a => a.WorkerPoolIdOrName != null)
                .WithMessage("A step can't have both a worker pool id and a worker pool variable");

            // Fails only when both lists are non-empty. For example, Environments=[A] with
            // ExcludedEnvironments=[] passes, while Environments=[A] with ExcludedEnvironments=[B]
            // fails.
            RuleFor(a => a.Environments)
                .Must((deploymentAction, environments) => environments.Any() == false || deploymentAction.ExcludedEnvironments.Any() == false)
                .WithMessage("You cannot both conditionally include and exclude environments for a deployment step.");

            // The predicate ignores its second parameter and reads both variables from the action.
            // It fails only when the include and exclude variables are both non-empty.
            RuleFor(a => a.EnvironmentsVariable)
                .Must((deploymentAction, environmentsVariable) => deploymentAction.EnvironmentsVariable.IsNullOrEmpty() || deploymentAction.ExcludedEnvironmentsVariable.IsNullOrEmpty())
                .WithMessage("You cannot both conditionally include and exclude environments variables for a deployment step.");

            // Rules 121 and 125 catch conflicts within one kind. This rule catches a list mixed
            // with a variable of either direction, such as Environments=[A] plus
            // ExcludedEnvironmentsVariable set.
            RuleFor(a => a).Custom((action, context) =>
            {
                var includeExcludeEnvironments = action.Environments.Any() || action.ExcludedEnvironments.Any();
                var includeExcludeEnvironmentsVariables = !action.EnvironmentsVariable.IsNullOrEmpty() || !action.ExcludedEnvironmentsVariable.IsNullOrEmpty();

                if (includeExcludeEnvironmentsVariables && includeExcludeEnvironments)
                {
                    context.AddFailure("You cannot specify included or excluded environments and an environment variable option at the same time for a deployment step.");
                }

                // This check is independent of the one above, so a non-template step that mixes a
                // list with a variable receives both failures.
                if (includeExcludeEnvironmentsVariables && !action.IsFromAnyProcessTemplateStep())
                    context.AddFailure("Environment variables are only supported for use in process templates.");
            });


            // Both conditions are chained on one rule, and each has its own message. With the
            // default cascade a non-template step that sets both channels and a channels variable
            // reports both failures. The tenant tags rule below follows the same pattern.
            RuleFor(a => a)
                .Must(a => !a.Channels.Any() || a.ChannelsVariable.IsNullOrEmpty())
                .WithMessage("You cannot specify both channels and channels variable option at the same time for a deployment step.")
                .Must(a => a.ChannelsVariable.IsNullOrEmpty() || a.IsFromAnyProcessTemplateStep())
                .WithMessage("Channels variable is only supported for use in process templates.");

            // Rule to check whether action TenantTags is not empty when action TagsVariable is ALSO being used.
            RuleFor(a => a)
                .Must(a => !a.TenantTags.Any() || a.TenantTagsVariable.IsNullOrEmpty())
                .WithMessage("You cannot specify both tenant tags and tenant tags variable option at the same time for a deployment step.")
                .Must(a => a.TenantTagsVariable.IsNullOrEmpty() || a.IsFromAnyProcessTemplateStep())
                .WithMessage("Tenant tags variable is only supported for use in process templates.");


            // ActionIsNotRunningOnWorker is true only when RunOnServer is explicitly "false". An
            // action without that property counts as running on a worker and skips this rule and
            // the next.
            RuleFor(a => a.Container.Image)
                .Must(string.IsNullOrWhiteSpace)
                .When(ActionIsNotRunningOnWorker)
                .WithMessage(RunOnServerFalseForImage);

            RuleFor(a => a.Container.FeedIdOrName)
                .Must(f => f == null)
                .When(ActionIsNotRunningOnWorker)
                .WithMessage(RunOnServerFalseForFeedId);

            RuleFor(a => a.Container.Image)
                .Must(string.IsNullOrWhiteSpace)
                .When(a => string.IsNullOrWhiteSpace(a.WorkerPoolIdOrName?.Value) &&
                           string.IsNullOrWhiteSpace(a.WorkerPoolVariable) &&
                           ActionIsNotRunningOnWorker(a))
                .WithMessage(WorkerPoolMissingForImage);

            RuleFor(a => a.Container.FeedIdOrName)
                .Must(f => f == null)
                .When(a => string.IsNullOrWhiteSpace(a.WorkerPoolIdOrName?.Value) &&
                           string.IsNullOrWhiteSpace(a.WorkerPoolVariable) &&
                           ActionIsNotRunningOnWorker(a))
                .WithMessage(WorkerPoolMissingForFeedId);

            // Rejects a feed without an image. For example, FeedIdOrName set with Image "" or
            // whitespace fails with WorkerContainerImageMissing.
            RuleFor(a => a.Container.FeedIdOrName)
                .Must(f => f == null)
                .When(a => string.IsNullOrWhiteSpace(a.Container.Image))
                .WithMessage(WorkerContainerImageMissing);

            // An image needs at least one source: a feed, a git URL or a Dockerfile. Image
            // "ubuntu" with all three null fails, while the same image with only a Dockerfile
            // passes.
            RuleFor(a => a.Container.Image)
                .Must(string.IsNullOrWhiteSpace)
                .When(a => a.Container.FeedIdOrName == null && a.Container.GitUrl == null && a.Container.Dockerfile == null)
                .WithMessage(WorkerContainerFeedIdMissing);

            // CONDITIONALS
            RuleFor(p => p.Properties).MustHaveProperty(SpecialVariables.Action.ConditionVariableExpression, "Please add a variable expression for your variable run condition.")
                .When(p => p.Condition == DeploymentActionCondition.Variable);

            // When the skip flag is enabled, OIDC-authenticated feeds are rejected on the
            // container-deploy action type only, with a message naming that type.
            RuleFor(a => a.Packages)
                .Must(MustNotBeOidcAuth)
                .WhenAsync(async (a, ctx) =>
                    {
                        // The feature flag is awaited only for the matching action type, so other
                        // actions never query it.
                        var isKubernetesDeployContainersStep = a.ActionType == "Octopus.KubernetesDeployContainers";
                        if (isKubernetesDeployContainersStep)
                        {
                            isKubernetesDeployContainersStep = await skipKubernetesStepOidcAccountsValidation.IsEnabled(ctx);
                        }

                        return isKubernetesDeployContainersStep;
                    }
                )
                .WithMessage("OIDC feed authentication on 'Octopus.KubernetesDeployContainers' steps is not supported");

            // This is the complement of the rule above. When the flag is disabled, every action
            // for which IsKubernetesDeploymentType is true is checked with the general message;
            // when it is enabled, this rule is skipped and only the container-deploy type is
            // checked.
            RuleFor(a => a.Packages)
                .Must(MustNotBeOidcAuth)
                .WhenAsync(async (a, ctx) =>
                    {
                        var isKubernetesStep = a.IsKubernetesDeploymentType();
                        if (isKubernetesStep)
                        {
                            // The negation makes this rule and the previous one depend on the same
                            // flag in opposite directions.
                            isKubernetesStep = !await skipKubernetesStepOidcAccountsValidation.IsEnabled(ctx);
                        }

                        return isKubernetesStep;
                    }
                )
                .WithMessage("OIDC feed authentication on Kubernetes steps is not supported");

            // Rule to check whether list of bindings has bindings properly serialize
            RuleFor(a => a.Properties).Cascade(CascadeMode.Stop).MustHaveDeserializableSetProperty(SpecialVariables.Action.Iis.WebSite.Bindings, $"IIS bindings ({SpecialVariables.Action.Iis.WebSite.Bindings}) are invalid: {{ExceptionMessage}}")
                .MustHaveNonEmptySetProperty(SpecialVariables.Action.Iis.WebSite.Bindings, "Please add at least one IIS binding")
                .When(a => a.IsIisWebsiteDeploymentType());

            // Rule to check whether action Site name is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Iis.WebSite.WebSiteName, "Please enter an IIS web site name")
                .When(a => a.IsIisWebsiteDeploymentType());

            // Rule to check whether action Site name contains reserved characters.
            RuleFor(a => a.Properties).PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.WebSite.WebSiteName, SiteNameInvalidCharacters, true,
                    a => string.Format(SiteNameErrorMessageTemplate, a.Name))
                .When(a => a.IsIisWebsiteDeploymentType());

            // Rule to check whether app pool name is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Iis.WebSite.ApplicationPoolName, "Please enter an IIS application pool name")
                .When(a => a.IsIisWebsiteDeploymentType());

            // Rule to check whether action app pool name contains reserved characters.
            RuleFor(a => a.Properties).PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.WebSite.ApplicationPoolName, AppPoolInvalidCharacters, true,
                    a => string.Format(ApplicationPoolErrorMessageTemplate, a.Name))
                .When(a => a.IsIisWebsiteDeploymentType());

            // Rule to check whether action EnableAnonymousAuthentication, EnableBasicAuthentication and EnableWindowsAuthentication are not all false.
            RuleFor(a => a.Properties).MustHaveTrueForAtLeastOneOfTheseProperties(
                    new[]
                    {
                        SpecialVariables.Action.Iis.WebSite.EnableAnonymousAuthentication,
                        SpecialVariables.Action.Iis.WebSite.EnableBasicAuthentication,
                        SpecialVariables.Action.Iis.WebSite.EnableWindowsAuthentication
                    },
                    "Please enable at least one of the IIS authentication options")
                .When(a => a.IsIisWebsiteDeploymentType());


            // Rule to check whether action parent Site name is specified for VWDs.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Iis.WebApplication.WebSiteName, "Please enter a Parent Web Site name")
                .When(a => a.IsWebApplicationDeploymentType());

            // Rule to check whether action Site name contains reserved characters.
            RuleFor(a => a.Properties).PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.WebApplication.WebSiteName, SiteNameInvalidCharacters, true,
                    a => string.Format(ParentSiteNameErrorMessageTemplate, a.Name))
                .When(a => a.IsWebApplicationDeploymentType());

            // Rule to check whether action Path is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Iis.WebApplication.VirtualPath, "Please enter an IIS virtual path")
                .When(a => a.IsWebApplicationDeploymentType());

            // Rule to check whether action app pool name is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Iis.WebApplication.ApplicationPoolName, "Please enter an IIS application pool name")
                .When(a => a.IsWebApplicationDeploymentType());

            // Rule to check whether action app pool name contains reserved characters.
            RuleFor(a => a.Properties).PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.WebApplication.ApplicationPoolName, AppPoolInvalidCharacters, true,
                    a => string.Format(ApplicationPoolErrorMessageTemplate, a.Name))
                .When(a => a.IsWebApplicationDeploymentType());

            // Rule to check whether action parent Site name is specified for VDs.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Iis.VirtualDirectory.WebSiteName, "Please enter a Parent Web Site name")
                .When(a => a.IsVirtualDirectoryDeploymentType());

            // Rule to check whether action parent Site name contains reserved characters for VDs.
            RuleFor(a => a.Properties).PropertyMustNotContainReservedCharacters(SpecialVariables.Action.Iis.VirtualDirectory.WebSiteName, SiteNameInvalidCharacters, true,
                    a => string.Format(ParentSiteNameErrorMessageTemplate, a.Name))
                .When(a => a.IsVirtualDirectoryDeploymentType());

            // Rule to check whether action Virtual Path is specified for VDs.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Iis.VirtualDirectory.VirtualPath, "Please enter an IIS virtual path")
                .When(a => a.IsVirtualDirectoryDeploymentType());

            // Rule to check whether action to address is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Email.To, "Please provide an email address to which the message will be sent.")
                .When(a => a.ActionType == SpecialVariables.Action.Email.ActionTypeName &&
                           (a.Properties.ContainsKey(SpecialVariables.Action.Email.ToTeamIds) == false ||
                            (a.Properties.ContainsKey(SpecialVariables.Action.Email.ToTeamIds) && string.IsNullOrEmpty(a.Properties[SpecialVariables.Action.Email.ToTeamIds]?.Value))));

            // Rule to check whether action subject is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Email.Subject, "Please provide an email subject.")
                .When(a => a.ActionType == SpecialVariables.Action.Email.ActionTypeName);

            // Rule to check whether action Instructions are specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Manual.Instructions, "Please provide instructions to display during the step.")
                .When(a => a.ActionType == SpecialVariables.Action.Manual.ActionTypeName);


            // Rule to validate single colleciton for a primary package
            RuleFor(a => a.Packages)
                .MustHavePrimaryPackage("Please select a package")
                .When(ActionRequiresPrimaryPackageOnly);

            // This rule has no condition, so package property validation applies to every action
            // type.
            RuleFor(a => a.Packages).MustHaveValidPackageProperties();

            // Rule to check for packages set as named packages when these types don't support names
            RuleFor(a => a.Packages)
                .MustNotHaveNamedPackages("This deployment step does not support named package references")
                .When(ActionRequiresPrimaryPackageOnly);

            // A package can name another action property whose value holds a serialized package
            // reference. This rule follows that indirection for each package and checks that the
            // referenced property exists and names both a package and a feed.
            RuleForEach(a => a.Packages).Custom((p, context) =>
            {
                // Packages with no properties, or with no or an empty parameter name, are not
                // parameter-bound and are skipped silently.
                if (p.Properties == null || !p.Properties.TryGetValue(SpecialVariables.Action.Package.PackageParameterName, out var parameterName) || string.IsNullOrEmpty(parameterName))
                    return;

                // InstanceToValidate is the whole DeploymentAction being validated, not the
                // package, so the lookup reads the action's own Properties. For example, parameter
                // name "Pkg" with no "Pkg" key yields "Package parameter 'Pkg' is missing".
                if (!context.InstanceToValidate.Properties.TryGetValue(parameterName, out var parameterValue))
                {
                    context.AddFailure($"Package parameter '{parameterName}' is missing");
                    return;
                }

                // A key that is present but has no value or only whitespace is reported as not set
                // rather than missing. Each branch returns, so one package produces at most one
                // failure.
                if (!parameterValue.HasValue || string.IsNullOrWhiteSpace(parameterValue.Value))
                {
                    context.AddFailure($"Package parameter '{parameterName}' is not set");
                    return;
                }

                try
                {
                    // The value is read as JSON into a PackageReference using the shared web
                    // response serializer settings. Parsing only happens after the presence checks
                    // above have passed.
                    var packageReference = JsonConvert.DeserializeObject<PackageReference>(parameterValue.Value, JsonSerialization.GetBasicWebResponseSerializerSettings());

                    // A parsed reference with a blank PackageId, or with a missing or blank feed
                    // value, reports the same "not set" message as an empty property.
                    if (string.IsNullOrWhiteSpace(packageReference.PackageId) || string.IsNullOrWhiteSpace(packageReference.FeedIdOrName?.Value))
                        context.AddFailure($"Package parameter '{parameterName}' is not set");
                }
                catch
                {
                }
            });

            // From here on, each rule requires a type-specific property and applies only when
            // ActionType equals that type's name. Several types repeat the same property keys with
            // their own conditions.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Package.TransferPath, "Please provide a path that the package will be moved to.")
                .When(a => a.ActionType == SpecialVariables.Action.Package.TransferPackageActionTypeName);

            // Rule to check whether action URL specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Tomcat.Controller, "Please provide the URL of the Tomcat Manager.")
                .When(a => a.ActionType == SpecialVariables.Action.Tomcat.DeployActionTypeName);

            // Rule to check whether action Username specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Tomcat.User, "Please provide the Tomcat Manager username.")
                .When(a => a.ActionType == SpecialVariables.Action.Tomcat.DeployActionTypeName);

            // Rule to check whether action Password specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Tomcat.Password, "Please provide the Tomcat Manager password.")
                .When(a => a.ActionType == SpecialVariables.Action.Tomcat.DeployActionTypeName);

            // Rule to check whether start/stop action URL specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Tomcat.Controller, "Please provide the URL of the Tomcat Manager.")
                .When(a => a.ActionType == SpecialVariables.Action.Tomcat.StateActionTypeName);

            // Rule to check whether start/stop action username specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Tomcat.User, "Please provide the Tomcat Manager username.")
                .When(a => a.ActionType == SpecialVariables.Action.Tomcat.StateActionTypeName);

            // Rule to check whether start/stop action password specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Tomcat.Password, "Please provide the Tomcat Manager password.")
                .When(a => a.ActionType == SpecialVariables.Action.Tomcat.StateActionTypeName);

            // Rule to check whether deployment name provided specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.Tomcat.DeployName, "Please provide the context of the application to start or stop.")
                .When(a => a.ActionType == SpecialVariables.Action.Tomcat.StateActionTypeName);

            // Rule to check whether controller action controller specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Controller, "Please provide the hostname or IP address of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.DeployActionTypeName);

            // Rule to check whether controller action port specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Port, "Please provide the management port of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.DeployActionTypeName);

            // Rule to check whether controller action protocol specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Protocol, "Please provide the management protocol of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.DeployActionTypeName);

            // Rule to check whether controller action file name specified.
            RuleFor(a => a.Properties)
                .Must(p => string.IsNullOrWhiteSpace(p.TryGetValue(SpecialVariables.Action.WildFly.DeployName, out var v) ? v.Value : string.Empty) || v.Value.Contains("#{") || !string.IsNullOrWhiteSpace(Path.GetExtension(v.Value)))
                .WithMessage("The deployment name must have an extension like .war or .jar").OverridePropertyName(SpecialVariables.Action.WildFly.DeployName)
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.DeployActionTypeName);

            // Rule to check whether controller action controller specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Controller, "Please provide the hostname or IP address of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.StateActionTypeName);

            // Rule to check whether controller action port specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Port, "Please provide the management port of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.StateActionTypeName);

            // Rule to check whether controller action protocol specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Protocol, "Please provide the management protocol of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.StateActionTypeName);

            // Rule to check whether deploy name provided specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.DeployName, "Please provide the name of the application to enbale or disable.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.StateActionTypeName);

            // KEYSTORE ACTION RULES
            // Rule to check whether catalina home specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.TomcatDeployCertificate.CatalinaHome, "Please provide the location of the Tomcat installation.")
                .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

            // Rule to check whether variable specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.JavaKeystore.Variable, "Please provide the variable that holds the certificate information.")
                .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

            // Rule to check whether port provided specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.TomcatDeployCertificate.Port, "Please provide the HTTPS port.")
                .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

            // Rule to check whether implementation provided specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.TomcatDeployCertificate.Implementation, "Please provide the SSL implmentation.")
                .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

            // Rule to check whether service provided specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.TomcatDeployCertificate.Service, "Please provide the service name.")
                .When(a => a.ActionType == SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName);

            // Rule to check whether controller action controller specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Controller, "Please provide the hostname or IP address of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName);

            // Rule to check whether controller action port specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Port, "Please provide the management port of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName);

            // Rule to check whether controller action protocol specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.Protocol, "Please provide the management protocol of the application server controller.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName);

            // Rule to check whether server type specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.WildFly.ServerType, "Please provide the kind of WildFly server being deployed to.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName);

            // Rule to check whether keystore file name is specified for domains.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.JavaKeystore.KeystoreFilename, "Please provide the keystore name for the domain key.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName
                           && a.Properties[SpecialVariables.Action.WildFly.ServerType]?.ToString()
                               .Equals("DOMAIN", StringComparison.OrdinalIgnoreCase) == true);

            // Rule to check whether keystore file name is specified and that Bool to deploy as server certificate specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.JavaKeystore.KeystoreFilename, "Please provide the keystore name for the standalone key.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName
                           && a.Properties[SpecialVariables.Action.WildFly.ServerType]?.ToString()
                               .Equals("STANDALONE", StringComparison.OrdinalIgnoreCase) == true
                           && a.Properties[SpecialVariables.Action.WildFly.DeployCertificate]?.ToString()
                               .Equals("FALSE", StringComparison.OrdinalIgnoreCase) == true);

            // Rule to check whether variable is specified and that Bool to deploy as server certificate specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.JavaKeystore.Variable, "Please provide the variable that holds the certificate information.")
                .When(a => a.ActionType == SpecialVariables.Action.WildFly.CertificateActionTypeName
                           && a.Properties[SpecialVariables.Action.WildFly.ServerType]?.ToString()
                               .Equals("STANDALONE", StringComparison.OrdinalIgnoreCase) == true
                           && a.Properties[SpecialVariables.Action.WildFly.DeployCertificate]?.ToString()
                               .Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true);

            // Rule to check whether variable specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.JavaKeystore.Variable, "Please provide the variable that holds the certificate information.")
                .When(a => a.ActionType == SpecialVariables.Action.JavaKeystore.CertificateActionTypeName);

            // Rule to check whether keystore file name is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.JavaKeystore.KeystoreFilename, "Please provide the destination filename for the keystore.")
                .When(a => a.ActionType == SpecialVariables.Action.JavaKeystore.CertificateActionTypeName);

            // Rule to check whether the template slug is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.ProcessTemplate.ProcessTemplateSlug, "Please select a process template.")
                .When(a => a.ActionType == SpecialVariables.Action.ProcessTemplate.ActionTypeName);

            // Rule to check whether the update behavior is specified.
            RuleFor(a => a.Properties).MustHaveProperty(SpecialVariables.Action.ProcessTemplate.ProcessTemplateVersionMask, "Please specify an update behavior.")
                .When(a => a.ActionType == SpecialVariables.Action.ProcessTemplate.ActionTypeName && a.Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.ProcessTemplateSlug, out var v));
        }

        /// <summary>
        /// Returns false as soon as any package's feed uses OIDC authentication, and true
        /// otherwise. Each call does one synchronous store lookup per package.
        /// </summary>
        bool MustNotBeOidcAuth(PackageReferenceCollection packages)
        {
            // Null or empty package collections pass, so actions without packages never touch the
            // feed store.
            if (packages.IsNullOrEmpty())
                return true;

            foreach (var feedIdOrName in packages.Select(p => p.FeedIdOrName))
            {
                // If Find returns null or a feed that does not implement IOidcFeedAuthentication,
                // the type pattern fails and the loop moves on. Unknown feeds therefore pass this
                // check.
                if (feedDocumentStore.Find(feedIdOrName) is IOidcFeedAuthentication oidcFeed && oidcFeed.IsUsingOidcAuthentication)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Projects each action into a DeploymentActionValidationContext and hands it to the nested
        /// validator. Plug-ins therefore see the action type, the properties as plain key-to-string
        /// pairs, and immutable snapshots of packages and git dependencies, not the
        /// DeploymentAction itself.
        /// </summary>
        void ExternalValidationInterfaces()
        {
            // The projection lambda runs on every validation, so a fresh context reflects the
            // action's current contents. Failures from the nested validator surface under this
            // rule.
            RuleFor(a =>
                    new DeploymentActionValidationContext(
                        a.ActionType,
                        a.Properties.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value),
                        a.Packages.ToImmutableList(),
                        a.GitDependencies.ToImmutableList()))
                .SetValidator(new DeploymentActionExtensibilityValidator(deploymentActionValidators));
        }

        /// <summary>
        /// Gives plug-ins a concrete AbstractValidator over the context that they can register
        /// rules on.
        /// </summary>
        class DeploymentActionExtensibilityValidator : AbstractValidator<DeploymentActionValidationContext>
        {
            public DeploymentActionExtensibilityValidator(IEnumerable<IDeploymentActionValidator> actionValidators)
            {
                // Each plug-in registers its rules once, in sequence order. Two plug-ins adding
                // the same rule produce duplicate failures.
                foreach (var actionValidator in actionValidators)
                {
                    actionValidator.AddDeploymentValidationRule(this);
                }
            }
        }

        /// <summary>
        /// Returns true, letting the check pass, whenever the restriction cannot be evaluated. The
        /// repository restrictions decide only when the id is present, the URI parses and the
        /// credential exists.
        /// </summary>
        static async Task<bool> CanUseLibraryGitCredentialForUri(GitCredentialId gitCredentialId,
            string uri,
            CancellationToken cancellationToken,
            IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore)
        {
            // A missing id is left to the separate Library rule that requires GitCredentialId to
            // be non-null, so this check does not duplicate that failure.
            if (gitCredentialId == null)
                return true;

            // Only absolute URIs are checked. For example, a relative "repo.git" passes without
            // any credential lookup.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var gitUri))
                return true;

            // The cancellation token from the async rule is passed through, so cancelling
            // validation can stop the store lookup.
            var credential = await gitCredentialDocumentStore.GetOrNullAsync(gitCredentialId.Value, cancellationToken);

            if (credential == null)
                return true;

            // Only here does the outcome depend on the stored credential's restriction list.
            return credential.RepositoryRestrictions.CanUseForRepository(gitUri);
        }

        /// <summary>
        /// Returns true for an absolute URI or for any text containing a "#{...}" variable token.
        /// Null, empty and whitespace input return false; for example, "#{Host}/api" is accepted
        /// because it matches VariablesRegex even though it is not a URI.
        /// </summary>
        public static bool IsValidUrlOrVariable(string input)
        {
            // The URI test runs first, so the regex only runs for values that do not parse as
            // absolute.
            if (!string.IsNullOrWhiteSpace(input))
            {
                //this makes sure we have a valid url
                if ((Uri.TryCreate(input, UriKind.Absolute, out _)))
                    return true;
                //or the user has supplied os with some variables
                if (VariablesRegex.IsMatch(input))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Registers two uniqueness checks on the same collection: names compared without regard to
        /// case, and reference ids. Each check takes a singular and a plural message, with {0}
        /// receiving the duplicated value or values.
        /// </summary>
        internal static void PackageRules<T>(AbstractValidator<T> validator, Expression<Func<T, PackageReferenceCollection>> getPackages)
        {
            validator.RuleFor(getPackages)
                .MustHaveUniqueNamesIgnoreCase("Package name {0} is already used by another package. Package names must be unique for the step",
                    "Package names {0} are already used by others packages. Package names must be unique for the step")
                .MustHaveUniqueIds(
                    "Package Reference ID {0} is already in use by another package-reference in this deployment action. Package Reference IDs must be unique. Leave the ID field empty to have it automatically assigned by the system",
                    "Package Reference IDs {0} are already in use by another package-reference in this deployment action. Package Reference IDs must be unique. Leave the ID field empty to have it automatically assigned by the system");
        }

        /// <summary>
        /// The minimum backoff property is rejected only while retry is disabled. An action with
        /// MaximumCount "3" may set it, while one with no MaximumCount or with "0" may not.
        /// </summary>
        internal static void AutoRetryRules<T>(AbstractValidator<T> validator, Expression<Func<T, PropertiesDictionary>> getProperties, Func<T, bool> isRetryDisabled)
        {
            validator.When(
                isRetryDisabled,
                () => { validator.RuleFor(getProperties).MustNotHaveProperty(SpecialVariables.Action.AutoRetry.MinimumBackoff, "Providing a minimum backoff is not valid when retry is disabled"); });
        }

        /// <summary>
        /// The properties expression is compiled once so the source predicates can read properties
        /// directly. The original expression is still passed to RuleFor so failures carry a
        /// property name.
        /// </summary>
        internal static void ScriptActionRules<T>(AbstractValidator<T> validator, Expression<Func<T, PropertiesDictionary>> getProperties, Expression<Func<T, PackageReferenceCollection>> getPackages, Func<T, bool> isScriptAction)
        {
            var getPropertiesFunc = getProperties.Compile();

            // The three sources are decided from the same ScriptSource property, so for a given
            // action at most one of the package, external-git and project-git predicates is true.
            Func<T, bool> isScriptFromPackage = a => IsScriptFromPackage(getPropertiesFunc(a));

            // Inline is the fallback for anything that is not package or git. ScriptSource absent,
            // "Inline" or any unrecognised value counts as inline, and so does "GitRepository"
            // whose git source is neither absent, "External" nor "Project".
            Func<T, bool> isInlineScript = a =>
                IsScriptFromExternalGitRepository(getPropertiesFunc(a)) == false &&
                IsScriptFromProjectGitRepository(getPropertiesFunc(a)) == false &&
                IsScriptFromPackage(getPropertiesFunc(a)) == false;

            // FluentValidation applies a When block's condition to every rule declared inside its
            // callback. The nested blocks below therefore run only for script actions with the
            // matching source.
            validator.When(isScriptAction,
                () =>
                {
                    // A package-sourced script must supply a primary package and a file name
                    // inside it, and may not supply inline body or syntax.
                    validator.When(isScriptFromPackage,
                        () =>
                        {
                            validator.RuleFor(getProperties).MustNotHaveProperty(SpecialVariables.Action.Script.ScriptBody, "Providing a script body is not valid for scripts from a package.");

                            validator.RuleFor(getProperties).MustNotHaveProperty(SpecialVariables.Action.Script.Syntax, "Providing a script syntax is not valid for scripts from a package.");

                            validator.RuleFor(getPackages)
                                .MustHavePrimaryPackage("'Package' was selected as the script-source but a primary package was not selected.");

                            validator.RuleFor(getProperties).MustHaveProperty(SpecialVariables.Action.Script.ScriptFileName, "Please provide a script file name.");
                        });

                    // An inline script needs a body and must not reference a primary package or a
                    // script file name, which is the reverse of the package case.
                    validator.When(isInlineScript,
                        () =>
                        {
                            validator.RuleFor(getProperties).MustHaveProperty(SpecialVariables.Action.Script.ScriptBody, "Please provide the script body to run.");

                            validator.RuleFor(getPackages).MustNotHavePrimaryPackage("Providing a package is not valid for inline scripts.");

                            validator.RuleFor(getProperties).MustNotHaveProperty(SpecialVariables.Action.Script.ScriptFileName, "Providing a script file name is not valid for inline scripts.");
                        });
                });

            // This rule sits outside the When blocks, so package names are checked for every
            // validated instance, whether or not it is a script action.
            validator.RuleFor(getPackages)
                .MustHaveValidDeploymentProcessComponentNames()
                .WithMessage("Package name '{PackageName}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes.");
        }

        /// <summary>
        /// Applies only when the script source is a git repository, either external or project.
        /// Body and syntax are then forbidden, and a script file name is required for script
        /// actions. Credential rules run only when a primary git dependency exists.
        /// </summary>
        internal static void GitDependencyRules<T>(AbstractValidator<T> validator, Expression<Func<T, PropertiesDictionary>> getProperties, Expression<Func<T, IEnumerable<GitDependency>>> getGitDependency, Func<T, bool> isScriptAction, IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore)
        {
            // Both expressions are compiled once here and the delegates are reused by every
            // predicate below.
            var getGitDependencyFunc = getGitDependency.Compile();
            var getPropertiesFunc = getProperties.Compile();

            // The primary dependency is looked up again on each call. The credential predicates
            // that use it are only evaluated inside the block guarded by
            // isPrimaryGitReferenceProvided.
            Func<T, GitDependency> getPrimaryGitReferenceProvided = a => getGitDependencyFunc(a).GetPrimaryGitDependency();

            Func<T, bool> isPrimaryGitReferenceProvided = a => getGitDependencyFunc(a).HasPrimaryGitDependency();

            Func<T, bool> libraryGitCredentialUsed = a => getPrimaryGitReferenceProvided(a).GitCredentialType == GitCredentialType.Library;

            Func<T, bool> gitHubGitCredentialUsed = a => getPrimaryGitReferenceProvided(a).GitCredentialType == GitCredentialType.GitHubConnection;

            Func<T, bool> anonymousGitCredentialUsed = a => getPrimaryGitReferenceProvided(a).GitCredentialType == GitCredentialType.Anonymous;

            // True for both external and project git sources, which are mutually exclusive.
            Func<T, bool> valid = a => IsScriptFromExternalGitRepository(getPropertiesFunc(a)) || IsScriptFromProjectGitRepository(getPropertiesFunc(a));

            // Rules inside this block only run when the script comes from a git repository.
            // Actions with other script sources are untouched by the git rules.
            validator.When(valid,
                () =>
                {
                    // Only the file name requirement is further limited to script actions. The two
                    // prohibitions below apply to any instance whose source is git.
                    validator.RuleFor(getProperties).MustHaveProperty(SpecialVariables.Action.Script.ScriptFileName, "Please provide a script file name.")
                        .When(isScriptAction);

                    validator.RuleFor(getProperties).MustNotHaveProperty(SpecialVariables.Action.Script.ScriptBody,
                        "Providing a script body is not valid for scripts from a git repository.");

                    validator.RuleFor(getProperties).MustNotHaveProperty(SpecialVariables.Action.Script.Syntax,
                        "Providing a script syntax is not valid for scripts from a git repository.");

                    // Without a primary git dependency, none of the credential checks below run,
                    // even though the source is git.
                    validator.When(isPrimaryGitReferenceProvided,
                        () =>
                        {
                            // Any credential type other than these three fails with the default
                            // message. The first parameter is ignored.
                            validator.RuleFor(a => getPrimaryGitReferenceProvided(a).GitCredentialType)
                                .Must((_, gitCredentialsType) =>
                                {
                                    if (gitCredentialsType == GitCredentialType.Anonymous || gitCredentialsType == GitCredentialType.Library || gitCredentialsType == GitCredentialType.GitHubConnection)
                                    {
                                        return true;
                                    }

                                    return false;
                                });

                            // Library credentials need an id, and the async restriction check at
                            // the end of this block also runs for them.
                            validator.RuleFor(a => getPrimaryGitReferenceProvided(a).GitCredentialId)
                                .Must((_, id) => id != null)
                                .When(libraryGitCredentialUsed);

                            // Anonymous sources must leave both the credential id and the GitHub
                            // connection id empty. Each violation gets its own message.
                            validator.RuleFor(a => getPrimaryGitReferenceProvided(a).GitCredentialId)
                                .Must((_, id) => id == null)
                                .When(anonymousGitCredentialUsed)
                                .WithMessage("Git credential must not be specified when using an anonymous Git repository source.");

                            validator.RuleFor(a => getPrimaryGitReferenceProvided(a).GitHubConnectionId)
                                .Must((_, id) => id == null)
                                .When(anonymousGitCredentialUsed)
                                .WithMessage("GitHub connection must not be specified when using an anonymous Git repository source.");

                            // A GitHub connection type needs a connection id. Its credential id is
                            // not constrained by any rule here.
                            validator.RuleFor(a => getPrimaryGitReferenceProvided(a).GitHubConnectionId)
                                .Must((_, id) => id != null)
                                .When(gitHubGitCredentialUsed);

                            // Reads the repository URI from the same primary dependency and asks
                            // whether the library credential is allowed for it. Missing
                            // credentials or URIs that are not absolute pass, as described in
                            // CanUseLibraryGitCredentialForUri.
                            validator.RuleFor(a => getPrimaryGitReferenceProvided(a).GitCredentialId)
                                .MustAsync((ctx, credentialId, token) => CanUseLibraryGitCredentialForUri(credentialId, getPrimaryGitReferenceProvided(ctx).RepositoryUri, token, gitCredentialDocumentStore))
                                .When(libraryGitCredentialUsed);
                        });
                });
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "package" does not count. A null
        /// property value returns false through the null-conditional operator.
        /// </summary>
        public static bool IsScriptFromPackage(PropertiesDictionary properties)
        {
            if (properties.ContainsKey(SpecialVariables.Action.Script.ScriptSource))
                return properties[SpecialVariables.Action.Script.ScriptSource]?.Value == "Package";

            return false;
        }

        /// <summary>
        /// An absent git source key defaults to external. For example, ScriptSource "GitRepository"
        /// with no Source key is external, while Source "Project" is not.
        /// </summary>
        static bool IsScriptFromExternalGitRepository(PropertiesDictionary properties)
        {
            return (properties.ContainsKey(SpecialVariables.Action.Script.ScriptSource)) &&
                   (properties[SpecialVariables.Action.Script.ScriptSource].Value == "GitRepository" &&
                    (!properties.ContainsKey(SpecialVariables.Action.GitRepository.Source) ||
                     properties[SpecialVariables.Action.GitRepository.Source].Value == "External"));
        }

        /// <summary>
        /// Unlike the external check, project requires the Source key to be present and equal to
        /// "Project".
        /// </summary>
        static bool IsScriptFromProjectGitRepository(PropertiesDictionary properties)
        {
            return (properties.ContainsKey(SpecialVariables.Action.Script.ScriptSource)) &&
                   (properties[SpecialVariables.Action.Script.ScriptSource].Value == "GitRepository" &&
                    (properties.ContainsKey(SpecialVariables.Action.GitRepository.Source) &&
                     properties[SpecialVariables.Action.GitRepository.Source].Value == "Project"));
        }

        /// <summary>
        /// Retry is disabled when the maximum count is absent or parses to exactly zero. A present
        /// but unparsable value such as "abc" makes TryParse fail, so retry counts as enabled.
        /// </summary>
        public static bool IsRetryDisabled(PropertiesDictionary properties)
        {
            return !properties.ContainsKey(SpecialVariables.Action.AutoRetry.MaximumCount) ||
                   (int.TryParse(properties[SpecialVariables.Action.AutoRetry.MaximumCount].Value, out var maximumCount) && maximumCount == 0);
        }

        /// <summary>
        /// Only an explicit RunOnServer value equal to "False", compared without regard to case,
        /// makes this true. A missing property or any other value means the action is treated as
        /// running on a worker.
        /// </summary>
        internal static bool ActionIsNotRunningOnWorker(DeploymentAction action)
            => action.Properties.Any(p => p.Key == SpecialVariables.Action.RunOnServer && p.Value.Value.Equals(false.ToString(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Null or empty action types short-circuit to false before the set lookup, which is
        /// case-sensitive.
        /// </summary>
        static bool ActionRequiresPrimaryPackageOnly(DeploymentAction action) => !string.IsNullOrEmpty(action.ActionType) && ActionsRequiringPrimaryPackageOnly.Contains(action.ActionType);
    }
}
