/*
 * Declares an instance-level feature toggle for the core service bus. It is on unless configured
 * otherwise, and records an owning team and a removal deadline taken from
 * FeatureToggleSignificantDates.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public class CoreServiceBusFeatureToggle : InstanceFeatureToggle
    {
        public CoreServiceBusFeatureToggle(IInstanceFeatureToggleSource config)
            : base(config)
        {
        }

        public override string Owner => "Backend Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
        public override bool DefaultValue => true;
    }
}
