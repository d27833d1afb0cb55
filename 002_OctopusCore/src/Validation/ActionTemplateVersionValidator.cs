/*
 * Validates a stored action template version. The name must pass the shared name rule with a limit
 * of 200, and the action type and LatestActionTemplateId must not be empty. The version cannot be
 * negative, parameter names must be unique and property keys distinct, and the shared script
 * action rules apply. Unlike the template validator, it checks no package selection, control
 * types, step package inputs or git dependencies.
 */
using System;
using FluentValidation;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Validation;

namespace Octopus.Core.Validation;

public class ActionTemplateVersionValidator :
    AbstractValidator<ActionTemplateVersion>,
    IDocumentValidator<ActionTemplateVersion>
{
    public ActionTemplateVersionValidator()
    {
        RuleFor(p => p.Name)
            .MustBeAValidName(200);

        RuleFor(p => p.ActionType).NotEmpty()
            .WithMessage("Must have an action type.");

        // Zero passes, so the lowest allowed version is 0.
        RuleFor(p => p.Version).GreaterThanOrEqualTo(0)
            .WithMessage("Version cannot be negative.");

        RuleFor(p => p.LatestActionTemplateId).NotEmpty()
            .WithMessage("LatestActionTemplateId must point to an existing action template.");

        RuleFor(p => p.Parameters)
            .MustHaveUniqueNames(
            "Parameter name {0} is already in use by another parameter in this step template. Parameter names must be unique.",
            "Parameter names {0} are already in use by other Parameters in this step template. Parameter names must be unique.");

        RuleFor(p => p.Properties.Keys)
            .MustBeDistinct(
                x => x,
                "Property name {0} is already in use by another property in this step template. Property names must be unique.",
                "Property names {0} are already in use by other Properties in this step template. Property names must be unique.");

        DeploymentActionValidator.ScriptActionRules(this, p => p.Properties, p => p.Packages, p => DeploymentActionExtensionMethods.IsActionTypeAScriptActionType(p.ActionType));
    }
}
