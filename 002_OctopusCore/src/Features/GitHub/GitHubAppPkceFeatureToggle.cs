/*
 * Defines the github-app-pkce feature toggle. Its state is read through the toggle source handed
 * to the base class, and it carries an owner and a removal deadline.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppPkceFeatureToggle : OctopusFeatureToggle
{
    public GitHubAppPkceFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "github-app-pkce";
    public override string Owner => "Developer Experience Team";
    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
