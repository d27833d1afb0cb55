/*
 * Declares a feature toggle apart from the guided-setup toggle. Its own slug lets each toggle be
 * switched independently, and like that toggle it defaults to true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Onboarding;

public class KubernetesGuidedSetupNthProjectFeatureToggle : OctopusFeatureToggle
{
    public KubernetesGuidedSetupNthProjectFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Product Growth Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "kubernetes-guided-setup-nth-project";

    public override bool DefaultValue => true;
}
