/*
 * Instance-level feature toggle that overrides DefaultValue to false; its state comes from the
 * instance toggle source handed to the base class, and the remaining members only describe it.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Feeds
{
    public class ArtifactoryOctopusVersioningFeatureToggle : InstanceFeatureToggle
    {
        public ArtifactoryOctopusVersioningFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override bool DefaultValue => false;

        public override string Owner => "Fire and Motion Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    }
}
