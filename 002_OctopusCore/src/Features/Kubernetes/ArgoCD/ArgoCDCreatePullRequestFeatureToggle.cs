/*
 * Defines the OctopusFeatureToggle keyed by the slug argocd-create-pull-request, with an owning
 * team, a removal deadline from FeatureToggleSignificantDates and a default value of true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ArgoCDCreatePullRequestFeatureToggle : OctopusFeatureToggle
{
    public ArgoCDCreatePullRequestFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }
    public override string Slug => "argocd-create-pull-request";
    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override bool DefaultValue => true;
}
