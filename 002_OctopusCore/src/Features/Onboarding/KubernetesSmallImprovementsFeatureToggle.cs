/*
 * Declares the kubernetes-small-improvements OctopusFeatureToggle with an owner and a removal
 * deadline; it does not override DefaultValue, which leaves that value to OctopusFeatureToggle.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Onboarding
{
    public class KubernetesSmallImprovementsFeatureToggle : OctopusFeatureToggle
    {
        public KubernetesSmallImprovementsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Product Growth Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "kubernetes-small-improvements";
    }
}
