/*
 * Registers validation for the manifest update action. Under the action-type condition it adds the
 * shared git commit rules and checks the optional input path against three regular expressions. It
 * also requires a primary package when the template source is "Package". The sync-environment rule
 * is added separately, behind an asynchronously checked feature toggle.
 */
using FluentValidation;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using Octopus.CoreUtilities.Extensions;
using OctopusVariables = Octopus.Variables.Special.SpecialVariables.Action;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Validation;

public class ArgoCDUpdateApplicationManifestsValidator : IDeploymentActionValidator
{
    readonly ArgoCDSyncFeatureToggle featureToggle;
    readonly string[] invalidFilePathRegexes;

    public ArgoCDUpdateApplicationManifestsValidator(ArgoCDSyncFeatureToggle featureToggle)
    {
        this.featureToggle = featureToggle;
        // The first pattern rejects a drive prefix such as "C:" or "C:\x". The second rejects a
        // leading separator, such as "/etc/app.yaml", and any ".." segment, such as "a/../b.yaml"
        // or "..". The third rejects any asterisk.
        invalidFilePathRegexes = new[] { @"^[A-Za-z]:(\\|/|$)", @"(^|(^|\\|/)[.][.])(\\|/|$)", @"\*" };
    }

    protected bool ArgoCDTemplateAction(DeploymentActionValidationContext arg)
        => arg.ActionType == ArgoCDActionNames.UpdateArgoCDApplicationManifests;

    public void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator)
    {
        validator.When(ArgoCDTemplateAction, () =>
        {
            ArgoCDGitCommitPropertiesValidationRules.AddValidationRule(validator);

            validator.RuleFor(ctx => ctx.Properties)
                     .Must(InputPathFilePathsAreValid).WithMessage(InputFileNameInvalidPathErrorMessage)
                     .OverridePropertyName(OctopusVariables.Git.InputPath);

            // This nested condition runs only inside the manifest-action block, so the primary
            // package is required only for that action type with a package template source.
            validator.When(ctx => TemplatesAreFromPackage(ctx.Properties),
                           () => validator.RuleFor(ctx => ctx.Packages).MustHavePrimaryPackage("'Package' was selected as the template-source but a primary package was not selected."));
        });

        validator.WhenAsync((_, ct) => featureToggle.IsEnabled(ct), () =>
            ArgoCDTriggerSyncPropertiesValidationRules.AddValidationRule(validator));
    }

    public const string InputFileNameInvalidPathErrorMessage = "The path to your YAML file(s) cannot stem from a root/absolute directory, use '..' nor contain glob patterns.";
    /// <summary>
    /// Uses an exact, case-sensitive comparison, and returns false when the script source key is
    /// missing.
    /// </summary>
    public static bool TemplatesAreFromPackage(IReadOnlyDictionary<string, string> properties) =>
        properties.ContainsKey(OctopusVariables.Script.ScriptSource) &&
        properties[OctopusVariables.Script.ScriptSource] == "Package";

    bool InputPathFilePathsAreValid(IReadOnlyDictionary<string, string> variables)
    {
        // Step is optional so only run the below checks if a value has been provided
        if (!variables.TryGetValue(OctopusVariables.Git.InputPath, out var filePath) || string.IsNullOrWhiteSpace(filePath))
        {
            return true;
        }

        return invalidFilePathRegexes.All(r => !Regex.IsMatch(filePath, r));
    }

    bool UsingPackageSource(DeploymentActionValidationContext ctx) =>
        ctx.Properties.TryGetValue(Octopus.Variables.KnownVariables.Action.Script.ScriptSource, out var value) && value == Octopus.Variables.KnownVariableValues.Action.Script.ScriptSource.Package;
}
