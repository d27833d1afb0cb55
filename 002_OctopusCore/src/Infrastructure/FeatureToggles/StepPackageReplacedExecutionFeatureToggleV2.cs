/*
 * Octopus feature toggle with the slug "step-package-replaced-execution-v2", a named owner and a
 * removal instant from FeatureToggleSignificantDates.EndOfQ2. The slug is the name shown in
 * expired-toggle listings.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class StepPackageReplacedExecutionFeatureToggleV2(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Slug => "step-package-replaced-execution-v2";

    public override string Owner => "Modern Deployments Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
