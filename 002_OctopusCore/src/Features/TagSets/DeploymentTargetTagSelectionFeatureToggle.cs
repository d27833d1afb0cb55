/*
 * Declares the deployment-target-tag-selection feature toggle with its owner and removal deadline.
 * DefaultValue is not overridden, so the base class default applies.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.TagSets
{
    public class DeploymentTargetTagSelectionFeatureToggle(IOctopusFeatureToggleSource source)
        : OctopusFeatureToggle(source)
    {
        public override string Owner => "Fire and Motion Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2026);

        public override string Slug => "deployment-target-tag-selection";
    }
}
