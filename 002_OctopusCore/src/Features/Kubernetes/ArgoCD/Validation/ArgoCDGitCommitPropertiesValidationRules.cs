/*
 * Adds three FluentValidation rules over an action's property dictionary. A commit message summary
 * and a commit method must both be present. When the commit method is exactly "PerEnvironment", at
 * least one of the pull request environment list or its template parameter must be non-empty. Each
 * rule stops at its first failing check.
 */
using FluentValidation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;
using OctopusVariables = Octopus.Variables.Special.SpecialVariables.Action.ArgoCD;
using Octopus.CoreUtilities.Extensions;
using System.Collections.Generic;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Validation;

public static class ArgoCDGitCommitPropertiesValidationRules
{
    public static void AddValidationRule(AbstractValidator<DeploymentActionValidationContext> validator)
    {
        validator.RuleFor(a => a.Properties)
                 .Cascade(CascadeMode.Stop)
                 .MustHaveProperty(OctopusVariables.Git.CommitMessageSummary, "Please provide a commit message summary.");

        validator.RuleFor(a => a.Properties)
                 .Cascade(CascadeMode.Stop)
                 .MustHaveProperty(OctopusVariables.Git.CommitMethod, "Please specify a commit method.");

        // GetValueOrDefault gives null for a missing key, which IsNullOrEmpty counts as empty, so
        // both keys must be absent or empty to fail. The failure is keyed to the commit method
        // property rather than to either environment key.
        validator.RuleFor(a => a.Properties)
                 .Cascade(CascadeMode.Stop)
                 .Must(p => !p.GetValueOrDefault(OctopusVariables.PullRequest.Environments).IsNullOrEmpty() ||
                            !p.GetValueOrDefault(OctopusVariables.PullRequest.EnvironmentsTemplateParameter).IsNullOrEmpty())
                 .OverridePropertyName(OctopusVariables.Git.CommitMethod)
                 .WithMessage("Please specify environments to create pull requests in.")
                 .When(a => a.Properties.GetValueOrDefault(OctopusVariables.Git.CommitMethod) == "PerEnvironment");

    }
}
