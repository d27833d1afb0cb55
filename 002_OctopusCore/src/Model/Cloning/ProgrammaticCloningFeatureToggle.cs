/*
 * Declares an instance-level feature toggle for programmatic cloning. It is on unless configured
 * otherwise, and records an owning team and a removal deadline taken from
 * FeatureToggleSignificantDates.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.Cloning
{
    public class ProgrammaticCloningFeatureToggle : InstanceFeatureToggle
    {
        public ProgrammaticCloningFeatureToggle(IInstanceFeatureToggleSource config)
            : base(config)
        {
        }

        public override string Owner => "Backend Foundations Team";

        public override bool DefaultValue => true;

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    }
}
