/*
 * Declares a feature toggle read only from an environment variable, off unless set, with an owning
 * team and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    public class UseFrozenVariableContributionClassesFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Server at Scale Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
        public override bool DefaultValue => false;
    }
}
