/*
 * Declares an Octopus feature toggle, identified by its slug, for validating the license while a
 * GitHub app is registered. Its owner is named here, and its removal deadline is computed from the
 * shared significant-dates helper.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppValidateLicenseDuringRegistrationFeatureToggle : OctopusFeatureToggle
{
    public GitHubAppValidateLicenseDuringRegistrationFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "github-app-validate-license-during-registration";
    public override string Owner => "Developer Experience Team";
    public override Instant ToBeRemovedBy => Octopus.FeatureToggles.FeatureToggleSignificantDates.EndOfQ2(2026);
}
