/*
 * Declares the feature toggle under the slug below, with its owner and removal deadline; the
 * source passes unchanged to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2
{
    public class MultiArchClusterSupportFeatureToggle : OctopusFeatureToggle
    {
        public MultiArchClusterSupportFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
        public override string Slug => "multi-arch-cluster-support";
        /// <summary>
        /// Defaults to true instead of taking the base class's default.
        /// </summary>
        public override bool DefaultValue => true;
    }
}
