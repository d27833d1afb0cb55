/*
 * Declares an instance-level toggle that FeatureToggleHeartbeat reads once when its loop starts,
 * to decide whether the loop runs at all.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.FeatureToggles
{
    public class EnableHeartbeatFeatureToggle : InstanceFeatureToggle
    {
        public EnableHeartbeatFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Backend Foundations Team";

        public override Instant ToBeRemovedBy => Instant.MaxValue;
    }
}
