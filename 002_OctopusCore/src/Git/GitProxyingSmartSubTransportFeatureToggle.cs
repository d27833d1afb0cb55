using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Git
{
    /// <summary>
    /// Instance-level toggle, whose value comes from the instance feature toggle source given to
    /// the base.
    /// </summary>
    public class GitProxyingSmartSubTransportFeatureToggle(IInstanceFeatureToggleSource config) : InstanceFeatureToggle(config)
    {
        public override string Owner => "Cloud Platform Team";
        
        // Should not be turned on with use of a per instance git proxy
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    }
}
