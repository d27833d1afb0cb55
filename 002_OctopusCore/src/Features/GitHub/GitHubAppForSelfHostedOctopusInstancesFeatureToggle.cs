/*
 * Feature toggle identified by the slug github-app-for-self-hosted-octopus-instances. Its state
 * comes from the IOctopusFeatureToggleSource passed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppForSelfHostedOctopusInstancesFeatureToggle : OctopusFeatureToggle
{
    public GitHubAppForSelfHostedOctopusInstancesFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Developer Experience Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug => "github-app-for-self-hosted-octopus-instances";
}
