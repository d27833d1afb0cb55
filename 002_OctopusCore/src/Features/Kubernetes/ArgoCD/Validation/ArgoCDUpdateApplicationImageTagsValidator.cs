/*
 * Registers validation for the image-tag update action. The shared git commit rules apply only
 * when the action type matches. The sync-environment rule and the duplicate Helm replace-path
 * check are each gated only by a feature toggle, which is checked asynchronously during
 * validation.
 */
using FluentValidation;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Validation;

public class ArgoCDUpdateApplicationImageTagsValidator : IDeploymentActionValidator
{
    readonly ArgoCDSyncFeatureToggle syncFeatureToggle;
    readonly ArgoCDHelmReplacePathFromContainerReferenceFeatureToggle helmReplacePathFromContainerReferenceFeatureToggle;

    public ArgoCDUpdateApplicationImageTagsValidator(
        ArgoCDSyncFeatureToggle syncFeatureToggle,
        ArgoCDHelmReplacePathFromContainerReferenceFeatureToggle helmReplacePathFromContainerReferenceFeatureToggle)
    {
        this.syncFeatureToggle = syncFeatureToggle;
        this.helmReplacePathFromContainerReferenceFeatureToggle = helmReplacePathFromContainerReferenceFeatureToggle;
    }

    /// <summary>
    /// Selects the image-tag update action by exact action type; it is used as the condition for
    /// the git commit rules.
    /// </summary>
    protected bool ArgoCDImageUpdateAction(DeploymentActionValidationContext arg)
        => arg.ActionType == ArgoCDActionNames.UpdateArgoCDApplicationImageTags;

    public void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator)
    {
        validator.When(ArgoCDImageUpdateAction, () => ArgoCDGitCommitPropertiesValidationRules.AddValidationRule(validator));

        // Only the toggle decides whether this block runs; the action type is not tested here.
        validator.WhenAsync((_, ct) => syncFeatureToggle.IsEnabled(ct),
                            () => ArgoCDTriggerSyncPropertiesValidationRules.AddValidationRule(validator));

        // Requires that no two container images in the package list share a Helm image tag
        // replacement path.
        validator.WhenAsync((_, ct) => helmReplacePathFromContainerReferenceFeatureToggle.IsEnabled(ct), () =>
            validator.RuleFor(ctx => ctx.Packages)
                     .MustNotHaveDuplicateHelmImageReplacePaths("One or more container images contain the same Helm image tag replacement path"));
    }
}
