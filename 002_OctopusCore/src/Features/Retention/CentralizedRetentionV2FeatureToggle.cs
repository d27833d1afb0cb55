/*
 * Defines a feature toggle resolved by slug through the injected source. It does not override
 * DefaultValue, so its default comes from the base class.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Retention
{
    public class CentralizedRetentionV2FeatureToggle : OctopusFeatureToggle
    {
        public CentralizedRetentionV2FeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Slug => "centralized-retention-v2";
        public override string Owner => "Fire and Motion Team";
        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    }
}
