using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    /// <summary>
    /// Instance-wide switch backed by instance configuration rather than per-project toggles; no
    /// slug is defined here.
    /// </summary>
    public class ResilientExecutionsFeatureToggle : InstanceFeatureToggle
    {
        /// <summary>
        /// Configuration source supplied by the caller and resolved by the base class.
        /// </summary>
        public ResilientExecutionsFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2027);
    }
}
