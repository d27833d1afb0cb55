/*
 * Declares the Octopus-level toggle for external release triggers across all feeds. It carries the
 * slug used as its name, plus owner and removal-deadline metadata.
 */
using Octopus.FeatureToggles;
using NodaTime;
namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class ExternalReleaseTriggerAllFeedsFeatureToggle : OctopusFeatureToggle
    {
        public ExternalReleaseTriggerAllFeedsFeatureToggle(IOctopusFeatureToggleSource config) : base(config)
        {
        }
        
        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
        public override string Slug => "external-release-trigger-all-feeds";
    }
}
