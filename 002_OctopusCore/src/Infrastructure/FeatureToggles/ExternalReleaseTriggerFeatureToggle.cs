/*
 * Defines an instance-level feature toggle, resolved through the configuration source given to the
 * base class, with an owner, a removal deadline and a default value of true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class ExternalReleaseTriggerFeatureToggle : InstanceFeatureToggle
    {
        public ExternalReleaseTriggerFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2024);

       public override bool DefaultValue => true;
    }
}
