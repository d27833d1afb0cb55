/*
 * Declares the argocd-application-detailed-live-status toggle, with an owner, a removal deadline
 * from FeatureToggleSignificantDates.EndOfQ1 and DefaultValue true; the constructor passes its
 * source straight to OctopusFeatureToggle.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ArgoCdApplicationDetailedLiveStatusFeatureToggle : OctopusFeatureToggle
{
    public ArgoCdApplicationDetailedLiveStatusFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }
    public override string Slug => "argocd-application-detailed-live-status";
    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override bool DefaultValue => true;
}
