/*
 * Defines the "kubernetes-worker-out-of-early-access" feature toggle, resolved through the source
 * given to the base class, with an owner, a removal deadline and a default value of true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class KubernetesWorkerOutOfEarlyAccessFeatureToggle : OctopusFeatureToggle
    {
        public KubernetesWorkerOutOfEarlyAccessFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);
        public override string Slug => "kubernetes-worker-out-of-early-access";
        public override bool DefaultValue => true;
    }
}
