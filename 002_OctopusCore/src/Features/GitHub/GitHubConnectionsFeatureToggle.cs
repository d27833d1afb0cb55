/*
 * Declares an instance-level feature toggle that gates GitHub connections. It names an owning team
 * and a removal deadline computed from the shared significant-dates helper.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.GitHub;

public class GitHubConnectionsFeatureToggle : InstanceFeatureToggle
{
    public GitHubConnectionsFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Developer Experience Team";

    public override Instant ToBeRemovedBy => Octopus.FeatureToggles.FeatureToggleSignificantDates.EndOfQ4(2026);
}
