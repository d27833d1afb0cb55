/*
 * Defines a feature toggle that the base class resolves through the injected toggle source using
 * its slug, with an owner and a removal deadline attached.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Retention
{
    public class CentralizedRetentionLifecycleFeatureToggle : OctopusFeatureToggle
    {
        public CentralizedRetentionLifecycleFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Slug => "centralized-retention-lifecycle";
        public override string Owner => "Fire and Motion Team";
        /// <summary>
        /// Of the three retention toggles, only this one overrides the default, and it sets it to
        /// true.
        /// </summary>
        public override bool DefaultValue => true;

        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    }
}
