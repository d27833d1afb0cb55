/*
 * Octopus feature toggle identified by the slug "new-status-icons", with a named owner and a
 * removal instant from FeatureToggleSignificantDates.EndOfQ2.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class NewStatusIconsFeatureToggle(IOctopusFeatureToggleSource config) : OctopusFeatureToggle(config)
{
    public override string Owner => "Frontend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug => "new-status-icons";
}
