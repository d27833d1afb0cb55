/*
 * Declares the free-tier OctopusFeatureToggle, with its owning team, a removal deadline from
 * FeatureToggleSignificantDates and a default value of true, and forwards its source to the base
 * class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Licensing
{
    public class FreeTierFeatureToggle : OctopusFeatureToggle
    {
        public FreeTierFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Product Growth Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
        public override string Slug => "free-tier";
        public override bool DefaultValue => true;
    }
}
