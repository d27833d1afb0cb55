/*
 * Declares the Octopus-level toggle that gates native ECS targets, identified by the slug below.
 * It also carries owner and removal-deadline metadata.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class EnableNativeEcsTargetsFeatureToggle : OctopusFeatureToggle
    {
        public EnableNativeEcsTargetsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Slug => "enable-native-ecs-targets";
        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    }
}
