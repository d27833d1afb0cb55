/*
 * Injector for the manifest update action. It names that action type and passes the three feature
 * toggles to the base class, which plans the injected pull-request, sync and health steps.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class ArgoCDUpdateApplicationManifestsStepInjector : ArgoCDStepInjector
{
    public ArgoCDUpdateApplicationManifestsStepInjector(
        WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle,
        VerifyArgoCDApplicationHealthFeatureToggle verifyArgoCDApplicationHealthFeatureToggle,
        ArgoCDSyncFeatureToggle argoCDSyncFeatureToggle) : base(
        waitForArgoCDPullRequestsFeatureToggle, verifyArgoCDApplicationHealthFeatureToggle,
        argoCDSyncFeatureToggle)
    {
    }

    public override string ActionType => ArgoCDActionNames.UpdateArgoCDApplicationManifests;
}
