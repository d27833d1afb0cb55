/*
 * Declares a feature toggle read through the given toggle source under a fixed slug. It has an
 * owning team and a removal deadline, and it defaults to true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Onboarding;

public class KubernetesGuidedSetupFeatureToggle : OctopusFeatureToggle
{
    public KubernetesGuidedSetupFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Product Growth Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "kubernetes-guided-setup";

    public override bool DefaultValue => true;
}
