/*
 * Declares the feature toggle for automatic upgrades of Kubernetes agent v3, with its slug, owning
 * team and removal deadline; the source goes to the base class.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes;

public class KubernetesAgentV3AutoUpgradeFeatureToggle : OctopusFeatureToggle
{
    public KubernetesAgentV3AutoUpgradeFeatureToggle(IOctopusFeatureToggleSource source)
        : base(source)
    {
    }

    public override string Slug { get; } = "kubernetes-agent-v3-auto-upgrade";
    public override string Owner { get; } = "Modern Deployments Team";
    public override NodaTime.Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ3(2026);
}
