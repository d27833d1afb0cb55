/*
 * Declares the feature toggle, on by default, that decides whether the factory's default machine
 * policy gets a bash health check script or an empty one.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.MachinePolicies
{
    public class MachinePolicyDefaultBashStorageCheckFeatureToggle : OctopusFeatureToggle
    {
        public MachinePolicyDefaultBashStorageCheckFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Slug => "machine-policy-default-bash-storage-check";

        public override string Owner => "Fire and Motion Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

        public override bool DefaultValue => true;
    }
}
