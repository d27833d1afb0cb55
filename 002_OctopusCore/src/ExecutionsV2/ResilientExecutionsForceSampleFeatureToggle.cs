using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    /// <summary>
    /// Instance-wide switch that forces sampling for resilient executions.
    /// </summary>
    public class ResilientExecutionsForceSampleFeatureToggle : InstanceFeatureToggle
    {
        /// <summary>
        /// Takes the instance configuration source and passes it unchanged to the base class.
        /// </summary>
        public ResilientExecutionsForceSampleFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    }
}
