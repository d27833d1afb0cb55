/*
 * Adds a rule to a shared deployment-action validator that requires a commit message summary
 * property, applied only to actions whose type is the image-tag update.
 */
using FluentValidation;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class ArgoCDImageUpdateActionValidator : IDeploymentActionValidator
{
    protected bool ArgoCDImageUpdateAction(DeploymentActionValidationContext arg) =>
        arg.ActionType == ArgoCDActionNames.UpdateArgoCDApplicationImageTags;

    public void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator)
    {
        // With Cascade set to Stop, a failed check ends this rule chain. When limits the rule to
        // contexts that pass the action-type predicate, so other action types skip it.
        validator.RuleFor(a => a.Properties)
            .Cascade(CascadeMode.Stop)
            .MustHaveProperty(Octopus.Variables.Special.SpecialVariables.Action.ArgoCD.Git.CommitMessageSummary,
                "Please provide a commit message summary.")
            .When(ArgoCDImageUpdateAction);
    }
}
