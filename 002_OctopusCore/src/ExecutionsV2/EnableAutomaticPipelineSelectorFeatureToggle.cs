/*
 * Declares the feature toggle under the slug below, with its owner and removal deadline. The
 * source passes straight to the base class, and the base class's default value is left as is.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    public class EnableAutomaticPipelineSelectorFeatureToggle : OctopusFeatureToggle
    {
        public EnableAutomaticPipelineSelectorFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "enable-automatic-pipeline-selector";
    }
}
