/*
 * Declares a toggle on InstanceFeatureToggle that passes its configuration source to the base and
 * adds only an owner label and a removal instant.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deployments
{
    public class GitSourcingIaCStepsFeatureToggle : InstanceFeatureToggle
    {
        public GitSourcingIaCStepsFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Developer Experience Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2024);
    }
}
