/*
 * Declares a feature toggle that is read through the injected toggle source. Its slug is
 * "wait-for-argocd-pull-requests", its default value is false, and its removal deadline comes from
 * FeatureToggleSignificantDates.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class WaitForArgoCDPullRequestsFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
    {
        public override string Slug => "wait-for-argocd-pull-requests";
        public override string Owner => "Modern Deployments Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
        public override bool DefaultValue => false;
    }
}
