// Stand-in for the Kubernetes monitor's server-side library (outside code that no registry here serves): written from this program's calls.
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Observability;

/// <summary>
/// Turns on the per-connection and shared rate limits on the Kubernetes monitors' gRPC calls; off
/// unless the toggle source turns it on.
/// </summary>
public class KubernetesMonitorRateLimitingFeatureToggle : OctopusFeatureToggle
{
    public KubernetesMonitorRateLimitingFeatureToggle(IOctopusFeatureToggleSource config) : base(config)
    {
    }

    public override string Slug => "kubernetes-monitor-rate-limiting";

    public override string Owner => "Modern Deployments Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
