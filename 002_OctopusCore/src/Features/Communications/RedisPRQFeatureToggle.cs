/*
 * Declares an instance-level feature toggle whose state is read from the injected source through
 * the base class, with a named owning team and a planned removal deadline.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Communications
{
    public class RedisPRQFeatureToggle : InstanceFeatureToggle
    {
        public RedisPRQFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Executions Foundations Team";

        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    }
}
