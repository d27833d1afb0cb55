/*
 * Declares the toggle with slug "heartbeat"; FeatureToggleHeartbeat evaluates it on each loop pass
 * to decide whether a beat is recorded.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.FeatureToggles
{
    public class HeartbeatFeatureToggle : OctopusFeatureToggle
    {
        public HeartbeatFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Product Growth Team";

        public override Instant ToBeRemovedBy => Instant.MaxValue;

        public override string Slug => "heartbeat";
    }
}
