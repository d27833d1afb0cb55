/*
 * Declares a feature toggle read through the given toggle source under a fixed slug, with an
 * owning team and a planned removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCd;

public class ArgoCDIntegrationEapFeatureToggle : OctopusFeatureToggle
{
    public ArgoCDIntegrationEapFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "argocd-integration-eap";

    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
}
