/*
 * Defines the github-user-card feature toggle, whose state comes from the toggle source passed to
 * the base class, with an owner and a planned removal point.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.GitHub
{
    public class GithubUserCardFeatureToggle : OctopusFeatureToggle
    {
        public GithubUserCardFeatureToggle(IOctopusFeatureToggleSource source)
            : base(source)
        {
        }

        public override string Owner => "Developer Experience Team";
        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "github-user-card";
    }
}
