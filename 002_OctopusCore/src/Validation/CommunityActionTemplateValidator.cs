/*
 * Validates community step templates with FluentValidation rules registered once in the
 * constructor. The rules require the name, action type and descriptive fields, and keep parameter
 * names and property keys unique. Step package inputs are checked through the injected validator.
 * Script action rules run only when the action type is a script action type.
 */
using FluentValidation;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Validation;

namespace Octopus.Core.Validation;

public class CommunityActionTemplateValidator : AbstractValidator<CommunityActionTemplate>, IDocumentValidator<CommunityActionTemplate>
{
    public CommunityActionTemplateValidator(IStepPackageInputsValidator stepPackageValidator)
    {
        RuleFor(p => p.Name).MustBeAValidName(200);
        RuleFor(p => p.ActionType).NotEmpty().WithMessage("Must have an action type.");
        // A version of 0 passes; only negative numbers fail.
        RuleFor(p => p.Version).GreaterThanOrEqualTo(0).WithMessage("Version cannot be negative.");
        RuleFor(p => p.Author).NotEmpty().WithMessage("Must have an author.");
        RuleFor(p => p.Category).NotEmpty().WithMessage("Must have a category.");
        RuleFor(p => p.ExternalId).NotEmpty().WithMessage("Must have an external id.");
        RuleFor(p => p.HistoryUrl).NotEmpty().WithMessage("Must have a history URL.");
        RuleFor(p => p.Website).NotEmpty().WithMessage("Must have a website.");

        // The two messages differ only in singular and plural wording: one for a single clashing
        // name, one for several.
        RuleFor(p => p.Parameters).MustHaveUniqueNames<CommunityActionTemplate, ActionTemplateParameter>(
            "Parameter name {0} is already in use by another parameter in this step template. Parameter names must be unique.",
            "Parameter names {0} are already in use by other Parameters in this step template. Parameter names must be unique.");
        // The identity selector compares the property keys exactly as stored.
        RuleFor(p => p.Properties.Keys).MustBeDistinct(
            x => x,
            "Property name {0} is already in use by another property in this step template. Property names must be unique.",
            "Property names {0} are already in use by other Properties in this step template. Property names must be unique.");

        this.ValidateStepPackageInputs(stepPackageValidator);

        // The template's properties and packages are passed as selectors, and the last argument
        // limits these rules to script action types.
        DeploymentActionValidator.ScriptActionRules(
            this,
            p => p.Properties,
            p => p.Packages,
            p => DeploymentActionExtensionMethods.IsActionTypeAScriptActionType(p.ActionType));
    }
}
