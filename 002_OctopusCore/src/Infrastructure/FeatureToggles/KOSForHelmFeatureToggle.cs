/*
 * Defines the "kos-for-helm" feature toggle, resolved through the source given to the base class,
 * with an owner, a removal deadline and a default value of true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class KOSForHelmFeatureToggle : OctopusFeatureToggle
    {
        public KOSForHelmFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Slug => "kos-for-helm";
        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);

        public override bool DefaultValue => true;
    }
}
