using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes
{
    /// <summary>
    /// Instance-level switch for the Kubernetes live object status endpoints (resources, manifests,
    /// events, container logs and the live status roll-ups). On unless the instance turns it off, as
    /// the live status manifests are stored by default (StoreKLOSManifestsInTheDatabaseFeatureToggle).
    /// </summary>
    public class KubernetesLiveObjectStatusFeatureToggle : InstanceFeatureToggle
    {
        public KubernetesLiveObjectStatusFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
        public override bool DefaultValue => true;
    }
}
