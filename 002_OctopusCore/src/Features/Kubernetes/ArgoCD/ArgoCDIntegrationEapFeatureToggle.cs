/*
 * Defines the OctopusFeatureToggle keyed by argocd-integration-eap, with an owner, a removal
 * deadline from FeatureToggleSignificantDates and a default value of true; the constructor only
 * forwards its source to the base.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class ArgoCDIntegrationEapFeatureToggle : OctopusFeatureToggle
    {
        public ArgoCDIntegrationEapFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Slug => "argocd-integration-eap";
        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
        public override bool DefaultValue => true;
    }
}
