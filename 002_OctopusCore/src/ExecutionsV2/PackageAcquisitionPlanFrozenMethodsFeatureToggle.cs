/*
 * Declares the feature toggle under the slug below, with its owner and removal deadline. The
 * source goes straight to the base class, and the base class's default value is not overridden.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    public class PackageAcquisitionPlanFrozenMethodsFeatureToggle : OctopusFeatureToggle
    {
        public PackageAcquisitionPlanFrozenMethodsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
        public override string Slug => "package-acquisition-plan-frozen-methods";
    }
}
