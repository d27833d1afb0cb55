/*
 * Injector for the image-tag update action. It names that action type and passes the three feature
 * toggles to the base class, which plans the injected pull-request, sync and health steps.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class ArgoCDUpdateApplicationImageTagsStepInjector : ArgoCDStepInjector
{
    public ArgoCDUpdateApplicationImageTagsStepInjector(
        WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle,
        VerifyArgoCDApplicationHealthFeatureToggle verifyArgoCDApplicationHealthFeatureToggle,
        ArgoCDSyncFeatureToggle argoCDSyncFeatureToggle) : base(
        waitForArgoCDPullRequestsFeatureToggle, verifyArgoCDApplicationHealthFeatureToggle,
        argoCDSyncFeatureToggle)
    {
    }

    public override string ActionType => ArgoCDActionNames.UpdateArgoCDApplicationImageTags;
}
