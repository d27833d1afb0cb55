/*
 * Validates a process template with FluentValidation rules that are all registered once, from the
 * constructor through AddRules. Template-level rules check the name, the slug, and that step and
 * action names, ids and slugs are unique. Each step is checked by two child rule sets: one from
 * the shared rules object and one from StepRules, which in turn applies ActionRules to each
 * action. Custom rules then check step ordering against package acquisition, parameter names, and
 * each parameter's default values.
 */
namespace Octopus.Core.Validation;

using System.Collections.Immutable;
using FluentValidation;
using Halibut;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Variables.Special;

public class ProcessTemplateValidator : AbstractValidator<ProcessTemplate>, IDocumentValidator<ProcessTemplate>, IValidatorContext
{
    /// <summary>
    /// Property name given to each of the three name failures raised by the Parameters custom rule.
    /// </summary>
    internal const string ParameterNamePropertyName = "ParameterName";

    /// <summary>
    /// Step rules supplied by a shared rules object built from the injected dependencies. Each step
    /// gets these and the local StepRules.
    /// </summary>
    private readonly SharedTemplateStepValidationRules sharedTemplateStepValidationRules;

    /// <summary>
    /// Used both as the length limit and in the failure message, so the two stay in step.
    /// </summary>
    const int SlugMaxLength = 255;
    const int NameMaxLength = 255;

    public ProcessTemplateValidator(IStepPackageRegistry stepPackageRegistry,
        IEnumerable<IDeploymentActionValidator> deploymentActionValidators,
        IStepPackageInputsValidator stepPackageValidator,
        IReadOnlyDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> gitCredentialDocumentStore)

    {
        // This must be assigned before AddRules runs. AddRules builds a delegate from this field's
        // ConfigureStepRules method, and building that delegate on a null field would throw.
        sharedTemplateStepValidationRules =
            new SharedTemplateStepValidationRules(stepPackageRegistry,
                deploymentActionValidators,
                stepPackageValidator,
                gitCredentialDocumentStore);

        AddRules();
    }

    public Octopus.Core.RelationalStorage.IRawRelationalTransaction? RelationalTransaction { get; set; }

    void AddRules()
    {
        RuleFor(b => b.Name)
            .MustBeAValidName(NameMaxLength);

        RuleFor(b => b.Slug)
            .MustBeAValidSlug();

        // This is a second, separate rule on Slug. An empty slug fails here with the length
        // message, and a 256-character slug also fails.
        RuleFor(b => b.Slug).Length(1, SlugMaxLength).WithMessage($"Slug must be between 1 and {SlugMaxLength} characters.");

        // Both ChildRules calls apply to every step, so one step can collect failures from the
        // shared rules and from StepRules.
        RuleForEach(b => b.Steps)
            .ChildRules(sharedTemplateStepValidationRules.ConfigureStepRules);

        RuleForEach(b => b.Steps)
            .ChildRules(StepRules);

        // Ids must be unique, we don't manually fix up duplicate ids because they may be depended on
        RuleFor(b => b.Steps)
            .MustHaveUniqueNamesIgnoreCase("Step name {0} is already in use by another step in this process template. Step names must be unique.",
                "Step names {0} are already in use by other steps in this process template. Step names must be unique.")
            .MustBeDistinct(x => x.Id, "Step id {0} is already in use by another step in this process template. Step ids must be unique. Leave ids empty to have them automatically assigned by the system.",
                "Step ids {0} are already in use by other steps in this process template. Step ids must be unique. Leave ids empty to have them automatically assigned by the system.")
            .MustHaveUniqueSlugs("Step slug {0} is already used by another step in this deployment process. Step slugs must be unique.",
                "Step slugs {0} are already used by other steps in this deployment process. Step slugs must be unique.");

        // Ids must be unique, we don't manually fix up duplicate ids because they may be depended on
        RuleFor(b => b.AllActions)
            .MustHaveUniqueNamesIgnoreCase("Action name {0} is already in use by another action in this process template. Action names must be unique.",
                "Action names {0} are already in use by other actions in this process template. Action names must be unique.")
            .MustBeDistinct(x => x.Id, "Action id {0} is already in use by another action in this process template. Action ids must be unique. Leave ids empty to have them automatically assigned by the system.",
                "Action ids {0} are already in use by other actions in this process template. Action ids must be unique. Leave ids empty to have them automatically assigned by the system.")
            .MustHaveUniqueSlugs("Action slug {0} is already used by another action in this process template. Action slugs must be unique.",
                "Action slugs {0} are already used by other actions in this process template. Action slugs must be unique.");

        // Works on the whole template because step order matters here. Each step that
        // GetPostAcquisitionSteps returns and that still asks for BeforePackageAcquisition adds
        // one PackageRequirement failure naming that step. ToImmutableList fixes the query results
        // before the loop runs.
        RuleFor(b => b)
            .Custom((processTemplate, context) =>
            {
                foreach (var p in processTemplate
                             .GetPostAcquisitionSteps(new DeploymentActionGitSourceReferencePathCollection())
                             .Where(p => p.PackageRequirement == DeploymentStepPackageRequirement.BeforePackageAcquisition)
                             .ToImmutableList())
                {
                    context.AddFailure("PackageRequirement", $"The step {p.Name} is configured to run before package acquisition but Octopus has detected it will run after package acquisition. Ensure the step is ordered before any package acquisition steps and any steps set to explicitly run after package acquisition.");
                }
            });

        RuleFor(b => b.Parameters)
            .Custom((parameters, context) =>
            {
                // Uses the default comparer, so the check is case-sensitive: "Env" and "env" both
                // pass, but a second "Env" fails.
                var parameterNameSet = new HashSet<string>();

                foreach (var parameter in parameters)
                {
                    // These checks are not exclusive, so one name can fail several of them. For
                    // example, two blank names give two "required" failures plus one "must be
                    // unique" failure, because the second blank name is already in the set.
                    if (string.IsNullOrWhiteSpace(parameter.Name))
                    {
                        context.AddFailure(ParameterNamePropertyName, "Parameter name is required");
                    }
                    if (SpecialVariables.IsActionVariable(parameter.Name))
                    {
                        context.AddFailure(ParameterNamePropertyName, "Parameter name cannot start with Octopus.Action.");
                    }
                    if (!parameterNameSet.Add(parameter.Name))
                    {
                        context.AddFailure(ParameterNamePropertyName, "Parameter names must be unique");
                    }
                }
            });

        // Checks each parameter's default values on its own. Failures are added under "Parameters"
        // rather than the parameter's own path.
        RuleForEach(t => t.Parameters)
            .Custom((parameter, context) =>
            {
                // A parameter with no default values has nothing to check. This early return also
                // protects the First() and [0] lookups below from an empty list.
                if (parameter.Values.IsNullOrEmpty())
                {
                    return;
                }

                // The UI doesn't allow users to nominate a default value with these types of parameters.
                // Don't allow defaults to be saved on these types by the API
                if (!parameter.SupportsDefaultValue())
                {
                    context.AddFailure("Parameters", $"Parameter '{parameter.Name}' contains a default value. {parameter.GetControlType()} parameters do not support default values. Please remove the default value.");
                }

                // The UI doesn't allow multiple default parameters.
                // The UI uses the first default value found.
                // Don't allow defaults to be saved on these types by the API
                if (!parameter.IsAccountType())
                {
                    // Account-type parameters are exempt from this check. For other types, three
                    // values produce one failure that asks the user to remove the 3 - 1 = 2 excess
                    // values.
                    if (parameter.Values.Count > 1)
                    {
                        context.AddFailure("Parameters", $"Parameter '{parameter.Name}' contains more than one default value. {parameter.GetControlType()} parameters only support one default value. Please remove the excess {"value".Plural(parameter.Values.Count - 1)}.");
                    }
                }

                if (!parameter.IsAccountType())
                {
                    // Only the first value's scope is checked. Account-type parameters skip this
                    // check.
                    if (parameter.Values.First().Scope.Count > 0)
                    {
                        context.AddFailure("Parameters", $"The default value for {parameter.GetControlType()} parameter '{parameter.Name}' cannot be scoped. Please remove the scope from the default value.");
                    }
                }

                if (parameter.IsSensitive())
                {
                    // Runs only when there is exactly one value and that value's Value is
                    // non-null. A parameter with two or more values never reaches this mismatch
                    // check.
                    if (parameter.Values is { Count: 1 } &&
                        parameter.Values[0] is { } value &&
                        value.Value is { IsSensitive: false })
                    {
                        context.AddFailure("Parameters", $"The sensitive parameter '{parameter.Name}' has a non-sensitive default value. Please remove the existing value or provide a sensitive default value.");
                    }
                }
                else
                {
                    // The mirror image of the sensitive case, with the same single-value
                    // condition.
                    if (parameter.Values is { Count: 1 } &&
                        parameter.Values[0] is { } value &&
                        value.Value is { IsSensitive: true })
                    {
                        context.AddFailure("Parameters", $"The non-sensitive parameter '{parameter.Name}' has a sensitive default value. Please remove the existing value or provide a non-sensitive default value.");
                    }
                }

                if (parameter.IsSensitive())
                {
                    // The length limit applies only to sensitive parameters with exactly one value
                    // whose inner string is present. A 1000-character string passes and a
                    // 1001-character string fails.
                    if (parameter.Values is { Count: 1 } &&
                        parameter.Values[0] is { } value &&
                        value.Value is { } propertyValue &&
                        propertyValue.Value is { } propertyValueValue)
                    {
                        if (propertyValueValue.Length > 1000)
                        {
                            context.AddFailure("Parameters", $"Parameter '{parameter.Name}' has a default value that exceeds the maximum length of 1000 characters. Please use a default value with less characters.");
                        }
                    }
                }
            });
    }

    /// <summary>
    /// Rules for one step of a process template. parentDocumentName fills the wording of the
    /// messages. In these interpolated strings {{0}} becomes a literal {0}, which the uniqueness
    /// rules fill with the duplicate values. The template-level AllActions rule also checks action
    /// uniqueness across every step, so a duplicate inside one step can be reported by both rules.
    /// </summary>
    void StepRules(InlineValidator<DeploymentStep> stepValidator)
    {
        var parentDocumentName = "process template";

        stepValidator.RuleFor(s => s.Name)
            .MustBeAValidDeploymentProcessComponentName()
            .WithName("Step name");
        stepValidator.RuleFor(s => s.Slug)
            .MustBeAValidSlug();

        // A step with a missing or empty action list fails, and the message names the step.
        stepValidator.RuleFor(s => s.Actions)
            .NotEmpty()
            .WithMessage(s => $"The step {s.Name} does not have any actions.");

        // Each action in the step is checked by ActionRules for its name and slug.
        stepValidator.RuleForEach(s => s.Actions)
            .ChildRules(ActionRules);

        // Ids must be unique, we don't manually fix up duplicate ids because they may be depended on
        stepValidator.RuleFor(s => s.Actions)
            .MustHaveUniqueNamesIgnoreCase($"Action name {{0}} is already in use by another action in this {parentDocumentName}. Action names must be unique.",
                $"Actions names {{0}} are already in use by other steps in this {parentDocumentName}. Action names must be unique.")
            .MustBeDistinct(x => x.Id, $"Action id {{0}} is already in use by another action in this {parentDocumentName}. Action ids must be unique. Leave ids empty to have them automatically assigned by the system.",
                $"Action ids {{0}} are already in use by other actions in this {parentDocumentName}. Action ids must be unique. Leave ids empty to have them automatically assigned by the system.")
            .MustHaveUniqueSlugs($"Action slug {{0}} is already in use by another action in this {parentDocumentName}. Action slugs must be unique.",
                $"Action slugs {{0}} are already in use by other actions in this {parentDocumentName}. Action slugs must be unique.");
    }

    /// <summary>
    /// Static because it uses no instance state. It only checks each action's name format and slug.
    /// </summary>
    static void ActionRules(InlineValidator<DeploymentAction> validator)
    {
        validator.RuleFor(a => a.Name)
            .MustBeAValidDeploymentProcessComponentName()
            .WithName("Action name");

        validator.RuleFor(a => a.Slug)
            .MustBeAValidSlug();
    }
}
