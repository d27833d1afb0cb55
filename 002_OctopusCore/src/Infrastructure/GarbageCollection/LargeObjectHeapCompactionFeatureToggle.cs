/*
 * Declares the instance-level toggle that turns the periodic large object heap compaction on or
 * off. It carries owner and removal-deadline metadata.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace Octopus.Core.Infrastructure.GarbageCollection
{
    public class LargeObjectHeapCompactionFeatureToggle : InstanceFeatureToggle
    {
        public LargeObjectHeapCompactionFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Backend Foundations Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
    }
}
