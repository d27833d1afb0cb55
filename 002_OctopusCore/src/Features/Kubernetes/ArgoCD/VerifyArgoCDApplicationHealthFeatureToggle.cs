/*
 * Declares a feature toggle that is read through the injected toggle source. Its slug is
 * "verify-argocd-application-health", its default value is true, and its removal deadline comes
 * from FeatureToggleSignificantDates.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class VerifyArgoCDApplicationHealthFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
    {
        public override string Slug => "verify-argocd-application-health";
        public override string Owner => "Modern Deployments Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
        public override bool DefaultValue => true;
    }
}
