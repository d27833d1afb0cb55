/*
 * Checks an ActionTemplate before it is stored, using FluentValidation rules that the constructor
 * registers and that run on each validation. Package rules cover the primary package, package
 * properties, selection mode and named references, and two of them apply only to the action types
 * that require a primary package only. Parameter names must be unique, every parameter needs a
 * control type, and property keys must be distinct. Packages in deferred selection mode must point
 * to a parameter whose control type is Package. Shared helpers then add the step package input,
 * script action and git dependency rules.
 */
using System;
using System.Linq;
using FluentValidation;
using FluentValidation.Validators;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using Octopus.Variables.Special;

namespace Octopus.Core.Validation;

public class ActionTemplateValidator :
    AbstractValidator<ActionTemplate>,
    IDocumentValidator<ActionTemplate>
{
    public ActionTemplateValidator(
        IStepPackageInputsValidator stepPackageValidator,
        IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore)
    {
        // This rule and the named-package rule below use the same predicate, so templates whose
        // action type is not in the primary-only list are not checked for them.
        RuleFor(a => a.Packages).MustHavePrimaryPackage("Please select a package")
            .When(ActionTemplateRequiresPrimaryPackageOnly);
        RuleFor(a => a.Packages).MustHaveValidPackageProperties();
        RuleFor(a => a.Packages).MustHaveValidValueForSelectionMode();
        RuleFor(a => a.Packages).MustNotHaveNamedPackages("This deployment step does not support named package references")
            .When(ActionTemplateRequiresPrimaryPackageOnly);

        RuleFor(p => p.Parameters)
            .MustHaveUniqueNames(
                "Parameter name {0} is already in use by another parameter in this step template. Parameter names must be unique.",
                "Parameter names {0} are already in use by other Parameters in this step template. Parameter names must be unique.");

        RuleFor(p => p.Parameters)
            .Custom((parameters, context) =>
            {
                // Each parameter whose display settings lack a control type key gets its own
                // failure, so three such parameters give three messages.
                foreach (var parameter in parameters.Where(p => !p.DisplaySettings.ContainsKey("Octopus.ControlType")).ToArray())
                {
                    context.AddFailure($"Please select a control type for parameter '{parameter.Name}'.");
                }
            });

        RuleFor(p => p.Properties.Keys)
            .MustBeDistinct(
                x => x,
                "Property name {0} is already in use by another property in this step template. Property names must be unique.",
                "Property names {0} are already in use by other Properties in this step template. Property names must be unique.");

        RuleFor(p => p.Packages)
            .Custom((packages, context) =>
            {
                // These are the parameters a deferred package may point to, matched with a
                // case-sensitive comparison against "Package".
                var parameters = context.InstanceToValidate
                    .Parameters
                    .Where(p => p.DisplaySettings.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey) && p.DisplaySettings[ControlTypeDisplayExtensionMethods.DisplaySettingsKey] == "Package")
                    .ToList();

                // Only packages whose selection mode is "deferred", ignoring case, are checked. A
                // package with null Properties is skipped, because the null-conditional call
                // yields null, which is not true.
                foreach (var package in packages.Where(p => p.Properties?.TryGetValue(SpecialVariables.Action.Package.PackageSelectionMode, out var selectionMode) == true
                                                            && selectionMode.Equals("deferred", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    // A missing, null or empty parameter name gives the "select" message. Failures
                    // are recorded under the property name "PackageParameter" so they attach to
                    // that field.
                    if (package.Properties?.TryGetValue(SpecialVariables.Action.Package.PackageParameterName, out var packageParameterName) != true ||
                        string.IsNullOrEmpty(packageParameterName))
                    {
                        context.AddFailure("PackageParameter", package.IsPrimaryPackage
                            ? "Please select a package parameter for the package."
                            : $"Please select a package parameter for package reference '{package.Name}'.");
                    }
                    else if (parameters.All(p => p.Name != packageParameterName))
                    {
                        context.AddFailure("PackageParameter", package.IsPrimaryPackage
                            ? "Package parameter used for the package has been removed."
                            : $"Package parameter used for package reference '{package.Name}' has been removed.");
                    }
                }
            });

        StepPackageInputsValidatorHelpers.ValidateStepPackageInputs(this, stepPackageValidator);
        // Script action and git dependency rules apply only when the action type is a script
        // action type.
        DeploymentActionValidator.ScriptActionRules(this, p => p.Properties, p => p.Packages, p => DeploymentActionExtensionMethods.IsActionTypeAScriptActionType(p.ActionType));
        DeploymentActionValidator.GitDependencyRules(this, p => p.Properties, p => p.GitDependencies, p => DeploymentActionExtensionMethods.IsActionTypeAScriptActionType(p.ActionType), gitCredentialDocumentStore);
    }

    static bool ActionTemplateRequiresPrimaryPackageOnly(ActionTemplate template)
    {
        // A null or empty action type never counts as primary-only, so the gated package rules are
        // skipped for it.
        return !string.IsNullOrEmpty(template.ActionType) &&
               DeploymentActionValidator.ActionsRequiringPrimaryPackageOnly.Contains(template.ActionType);
    }
}
