/*
 * Declares the use-quantity-package-cache-retention OctopusFeatureToggle, with an owner, a removal
 * deadline from FeatureToggleSignificantDates.EndOfQ4 and DefaultValue true; the constructor only
 * forwards its source to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.MachinePolicies
{
    public class UseQuantityPackageCacheRetentionFeatureToggle : OctopusFeatureToggle
    {
        public UseQuantityPackageCacheRetentionFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }
        public override string Slug => "use-quantity-package-cache-retention";
        public override bool DefaultValue => true;
        public override string Owner => "Fire and Motion Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    }
}
