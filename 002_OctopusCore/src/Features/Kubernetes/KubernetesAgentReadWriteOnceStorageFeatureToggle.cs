/*
 * Declares the feature toggle for read-write-once storage on the Kubernetes agent, handing its
 * source to the base class and naming its slug, owning team and removal deadline.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes;

public class KubernetesAgentReadWriteOnceStorageFeatureToggle : OctopusFeatureToggle
{
    public KubernetesAgentReadWriteOnceStorageFeatureToggle(IOctopusFeatureToggleSource source)
        : base(source)
    {
    }

    public override string Slug { get; } = "kubernetes-agent-read-write-once-storage";
    public override string Owner { get; } = "Modern Deployments Team";
    public override NodaTime.Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ3(2026);
}
